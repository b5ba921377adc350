using Avalonia.Controls;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Gives focus back to one of the program's windows after the user returns from another app.
/// </summary>
internal static class WindowFocusRestoreService
{
    private static readonly IWindowFocusRestorePlatform Platform =
        OperatingSystem.IsMacOS() ? new MacWindowFocusRestorePlatform() : new DefaultWindowFocusRestorePlatform();

    /// <summary>
    /// Failures are logged under logContext and never thrown.
    /// </summary>
    public static void FocusAfterReturn(Window? window, string logContext)
    {
        if (window == null || !window.IsVisible)
            return;

        try
        {
            Platform.Focus(window);
        }
        catch (Exception ex)
        {
            LogHelper.Log($"{logContext} focus restore failed: {ex.Message}", ex);
        }
    }

    private sealed class MacWindowFocusRestorePlatform : IWindowFocusRestorePlatform
    {
        public void Focus(Window window)
        {
            window.Activate();
            window.Focus();
            MacWindowFocusService.Focus(window);
        }
    }
}
