using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Makes a window let mouse clicks through to whatever lies beneath it, or take them again.
/// Returns whether the change was applied.
/// </summary>
internal static class WindowMousePassthroughService
{
    private static readonly IWindowMousePassthroughPlatform Platform =
        OperatingSystem.IsMacOS() ? new MacWindowMousePassthroughPlatform() : new WindowsWindowMousePassthroughPlatform();

    public static bool SetEnabled(Window window, bool enabled)
    {
        return Platform.SetEnabled(window, enabled);
    }

    /// <summary>
    /// WS_EX_TRANSPARENT on a layered window sends its mouse input to the windows below.
    /// </summary>
    private sealed class WindowsWindowMousePassthroughPlatform : IWindowMousePassthroughPlatform
    {
        private const int ExStyleIndex = -20;
        private const long Transparent = 0x20;
        private const long Layered = 0x80000;

        public bool SetEnabled(Window window, bool enabled)
        {
            if (!OperatingSystem.IsWindows())
                return false;

            var handle = window.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
            if (handle == IntPtr.Zero)
                return false;

            try
            {
                long style = GetWindowLongPtr(handle, ExStyleIndex);
                style = enabled ? style | Transparent | Layered : style & ~Transparent;
                SetWindowLongPtr(handle, ExStyleIndex, (nint)style);
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Log($"Window mouse passthrough change failed: {ex.Message}", ex);
                return false;
            }
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        private static extern nint GetWindowLongPtr(IntPtr hWnd, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern nint SetWindowLongPtr(IntPtr hWnd, int index, nint value);
    }
}
