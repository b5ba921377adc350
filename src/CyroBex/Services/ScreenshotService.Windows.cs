namespace CyroBex.Services;

public partial class ScreenshotService
{
    /// <summary>
    /// user32.dll exists only on Windows; elsewhere the first call throws DllNotFoundException.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);
}
