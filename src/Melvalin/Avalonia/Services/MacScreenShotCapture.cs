using System.Diagnostics;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// macOS screenshots through the system's screencapture tool; an interactive capture lets the user
/// drag out the region.
/// </summary>
internal static class MacScreenShotCapture
{
    private const string ScreenCapturePath = "/usr/sbin/screencapture";
    private static readonly object Sync = new();
    private static Process? _interactiveCapture;

    public static bool IsInteractiveCaptureActive
    {
        get
        {
            lock (Sync)
                return _interactiveCapture is { HasExited: false };
        }
    }

    /// <summary>
    /// Returns the PNG bytes, or null when the user cancelled or the capture was cancelled.
    /// </summary>
    public static async Task<byte[]?> CaptureInteractiveRegionAsync()
    {
        var path = Path.Combine(Path.GetTempPath(), $"melvalin-shot-{Guid.NewGuid():N}.png");
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(ScreenCapturePath) { UseShellExecute = false, ArgumentList = { "-i", "-x", path } }
        };
        CancelInteractiveCapture();
        try
        {
            process.Start();
            lock (Sync)
                _interactiveCapture = process;
            await process.WaitForExitAsync().ConfigureAwait(false);
            return File.Exists(path) ? await File.ReadAllBytesAsync(path).ConfigureAwait(false) : null;
        }
        finally
        {
            lock (Sync)
            {
                if (ReferenceEquals(_interactiveCapture, process))
                    _interactiveCapture = null;
            }

            process.Dispose();
            if (File.Exists(path))
                File.Delete(path);
        }
    }

    public static void CancelInteractiveCapture()
    {
        lock (Sync)
        {
            try
            {
                if (_interactiveCapture is { HasExited: false } capture)
                    capture.Kill();
            }
            catch (InvalidOperationException)
            {
                // The capture ended on its own meanwhile.
            }
        }
    }
}
