/*
 * Picks the platform implementation for two-click screen region selection. On macOS it uses the
 * virtual-cursor selector, plus native interactive capture for the active state and cancelling.
 * Every other system uses the Windows selector, subject to the version check in SelectRegionAsync.
 * Each member checks OperatingSystem at call time instead of caching a choice.
 */
using System.Drawing;

namespace Melvalin.Avalonia.Services;

internal static class TwoClickRegionSelector
{
    public static bool IsActive => OperatingSystem.IsMacOS()
        ? MacScreenShotCapture.IsInteractiveCaptureActive || MacVirtualCursorRegionSelector.IsActive
        : WindowsTwoClickRegionSelector.IsActive;

    public static void BindVirtualCursorProvider(Func<(bool Enabled, int X, int Y)> provider)
    {
        if (OperatingSystem.IsMacOS())
        {
            MacVirtualCursorRegionSelector.BindVirtualCursorProvider(provider);
            return;
        }

        WindowsTwoClickRegionSelector.BindVirtualCursorProvider(provider);
    }

    public static Task<Rectangle?> SelectRegionAsync()
    {
        return SelectRegionAsync(int.MinValue, int.MinValue, int.MaxValue, int.MaxValue);
    }

    public static Task<Rectangle?> SelectRegionAsync(int left, int top, int width, int height)
    {
        if (OperatingSystem.IsMacOS())
        {
            // Without an enabled virtual cursor, macOS returns a faulted task instead of throwing,
            // so the PlatformNotSupportedException surfaces when the task is awaited.
            if (!MacVirtualCursorRegionSelector.HasEnabledVirtualCursor())
            {
                return Task.FromException<Rectangle?>(
                    new PlatformNotSupportedException(
                        "На macOS выбор области выполняется нативным захватом шота по двум кликам."));
            }

            return MacVirtualCursorRegionSelector.SelectRegionAsync(left, top, width, height);
        }

        // Windows below 6.1 and other platforms get a faulted task; Linux takes the Windows path.
        return OperatingSystem.IsWindowsVersionAtLeast(6, 1) || OperatingSystem.IsLinux()
            ? WindowsTwoClickRegionSelector.SelectRegionAsync(left, top, width, height)
            : Task.FromException<Rectangle?>(
                new PlatformNotSupportedException("Выбор области поддерживается только на Windows и macOS."));
    }

    public static void CancelActiveSelection()
    {
        if (OperatingSystem.IsMacOS())
        {
            // Both macOS selection paths are cancelled, because IsActive counts either one as
            // active.
            MacVirtualCursorRegionSelector.CancelActiveSelection();
            MacScreenShotCapture.CancelInteractiveCapture();
            return;
        }

        WindowsTwoClickRegionSelector.CancelActiveSelection();
    }

    public static bool TryHandleVirtualCursorClick(int x, int y)
    {
        // Outside macOS this always returns false, leaving the click to the caller.
        return OperatingSystem.IsMacOS() && MacVirtualCursorRegionSelector.TryHandleClick(x, y);
    }
}
