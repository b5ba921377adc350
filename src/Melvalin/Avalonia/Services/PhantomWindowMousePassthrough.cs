/*
 * Turns mouse click-through on or off for a window depending on the platform, and returns whether
 * the requested state counts as applied.
 */
using Avalonia.Controls;

namespace Melvalin.Avalonia.Services;

internal static class PhantomWindowMousePassthrough
{
    public static bool SetEnabled(Window window, bool enabled)
    {
        ArgumentNullException.ThrowIfNull(window);

        if (OperatingSystem.IsMacOS())
            return WindowMousePassthroughService.SetEnabled(window, enabled);

        if (OperatingSystem.IsWindows())
            return enabled || WindowMousePassthroughService.SetEnabled(window, false);

        return false;
    }
}
