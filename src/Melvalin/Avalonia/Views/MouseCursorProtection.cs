using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Cursor protection makes a window transparent to the real pointer so the cursor never changes
/// over it on a shared screen; the window's handlers then get the pointer as forwarded points.
/// It needs a system-wide mouse hook (Windows, or the macOS native helper). This platform has
/// neither, so enabling is refused and the window keeps ordinary pointer input.
/// </summary>
internal static class MouseCursorProtection
{
    private static readonly ConditionalWeakTable<Window, Registration> Registrations = new();

    public static void Attach(
        Window window,
        Func<bool> isEnabled,
        Func<Point, bool> isDragPoint,
        Func<Point, bool> click,
        Action<Point> pointerMove,
        Action pointerLeave,
        Action<int, int> screenMouseDown,
        Action<int, int> screenLeftMouseUp,
        Func<Point, int, bool, bool> wheel,
        Action<Point> mouseDown,
        Action<Point> leftMouseUp,
        Func<Point, bool> rightClick,
        Func<bool>? shouldKeepVirtualCursorVisible = null)
    {
        Registrations.AddOrUpdate(window, new Registration(isEnabled));
    }

    public static bool IsSupported => false;

    public static bool SetEnabled(Window window, bool enabled)
    {
        // Turning protection off always succeeds; turning it on needs the platform hook.
        return !enabled || (IsSupported && Registrations.TryGetValue(window, out _));
    }

    /// <summary>
    /// Ends a press or drag that was forwarded but not finished. Without a hook nothing is in
    /// flight.
    /// </summary>
    public static void CancelActiveInput()
    {
    }

    private sealed record Registration(Func<bool> IsEnabled);
}
