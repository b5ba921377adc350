using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Cursor protection makes a window transparent to the real pointer so the cursor never changes
/// over it on a shared screen; the window's handlers then get the pointer as forwarded points.
/// It needs a system-wide mouse hook: the macOS native helper, whose events come back through the
/// HandleRealCursor… methods with screen points. Windows and Linux have none here, so enabling is
/// refused there and the window keeps ordinary pointer input.
/// </summary>
internal static class MouseCursorProtection
{
    private static readonly ConditionalWeakTable<Window, Registration> Registrations = new();
    private static readonly MacMouseCursorProtectionPlatform? Platform =
        OperatingSystem.IsMacOS() ? new MacMouseCursorProtectionPlatform() : null;

    /// <summary>
    /// The press of the left button in flight: the window that saw it, whether it was inside that
    /// window and whether the window took it. A press on a drag point moves the window by the
    /// offset kept here until the button is released.
    /// </summary>
    private static Registration? _leftPress;
    private static bool _leftPressInside;
    private static bool _leftPressTaken;
    private static PixelPoint? _dragOffset;
    private static PixelPoint _lastScreenPoint;
    private static bool _rightPressTaken;
    private static Registration? _hovered;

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
        Registrations.AddOrUpdate(window, new Registration(
            window, isEnabled, isDragPoint, click, pointerMove, pointerLeave, screenMouseDown,
            screenLeftMouseUp, wheel, mouseDown, leftMouseUp, rightClick));
    }

    public static bool IsSupported => Platform != null;

    public static bool SetEnabled(Window window, bool enabled)
    {
        // Turning protection off always succeeds; turning it on needs the platform hook.
        if (Platform == null)
        {
            return !enabled;
        }

        if (enabled
            && Registrations.TryGetValue(window, out _)
            && Platform.Enable()
            && Platform.SetWindowPassthrough(window, true))
        {
            return true;
        }

        Platform.SetWindowPassthrough(window, false);
        Platform.Disable();
        return !enabled;
    }

    /// <summary>
    /// Ends a press or drag that was forwarded but not finished: the window gets its release at
    /// the last point the hook reported.
    /// </summary>
    public static void CancelActiveInput()
    {
        EndLeftPress(_lastScreenPoint.X, _lastScreenPoint.Y);
    }

    /// <summary>
    /// Returns 1 when the protected window took the move (the pointer is over it, or a press it
    /// took is still held), else 0.
    /// </summary>
    public static int HandleRealCursorMouseMove(int x, int y, bool leftMouseDragged)
    {
        return Dispatcher.UIThread.Invoke(() =>
        {
            _lastScreenPoint = new PixelPoint(x, y);
            if (_leftPress != null && _dragOffset is { } dragOffset && leftMouseDragged)
            {
                _leftPress.Window.Position = _lastScreenPoint + dragOffset;
                return 1;
            }

            var registration = FindProtectedWindow(x, y, out var windowPoint, out var inside);
            if (registration != null && (inside || (_leftPressTaken && _leftPress == registration)))
            {
                _hovered = registration;
                registration.PointerMove(windowPoint);
                return 1;
            }

            _hovered?.PointerLeave();
            _hovered = null;
            return 0;
        });
    }

    /// <summary>
    /// A press inside the protected window goes to its mouse-down handler, then starts a drag on a
    /// drag point or goes to its click handler; a press elsewhere goes to its screen handler and
    /// is left to the system.
    /// </summary>
    public static bool HandleRealCursorLeftButtonDown(int x, int y)
    {
        return Dispatcher.UIThread.Invoke(() =>
        {
            _lastScreenPoint = new PixelPoint(x, y);
            var registration = FindProtectedWindow(x, y, out var windowPoint, out var inside);
            _leftPress = registration;
            _leftPressInside = inside;
            _leftPressTaken = false;
            _dragOffset = null;
            if (registration == null)
            {
                return false;
            }

            if (!inside)
            {
                registration.ScreenMouseDown(x, y);
                return false;
            }

            registration.MouseDown(windowPoint);
            if (registration.IsDragPoint(windowPoint))
            {
                _dragOffset = registration.Window.Position - _lastScreenPoint;
            }

            _leftPressTaken = _dragOffset != null || registration.Click(windowPoint);
            return _leftPressTaken;
        });
    }

    public static bool HandleRealCursorLeftButtonUp(int x, int y)
    {
        return Dispatcher.UIThread.Invoke(() =>
        {
            _lastScreenPoint = new PixelPoint(x, y);
            return EndLeftPress(x, y);
        });
    }

    public static bool HandleRealCursorRightButtonDown(int x, int y)
    {
        return Dispatcher.UIThread.Invoke(() =>
        {
            var registration = FindProtectedWindow(x, y, out var windowPoint, out var inside);
            _rightPressTaken = registration != null && inside && registration.RightClick(windowPoint);
            return _rightPressTaken;
        });
    }

    /// <summary>
    /// The release belongs to the window only when that window took the press.
    /// </summary>
    public static bool HandleRealCursorRightButtonUp()
    {
        return Dispatcher.UIThread.Invoke(() =>
        {
            var taken = _rightPressTaken;
            _rightPressTaken = false;
            return taken;
        });
    }

    public static bool HandleRealCursorWheel(int x, int y, int delta, bool controlPressed)
    {
        return Dispatcher.UIThread.Invoke(() =>
        {
            var registration = FindProtectedWindow(x, y, out var windowPoint, out var inside);
            return registration != null && inside && registration.Wheel(windowPoint, delta, controlPressed);
        });
    }

    /// <summary>
    /// The attached window whose protection is on, with the screen point in that window's
    /// coordinates and whether the point lies on the shown window.
    /// </summary>
    private static Registration? FindProtectedWindow(int x, int y, out Point windowPoint, out bool inside)
    {
        foreach (var (window, registration) in Registrations)
        {
            if (!registration.IsEnabled())
            {
                continue;
            }

            windowPoint = window.PointToClient(new PixelPoint(x, y));
            inside = window.IsVisible && new Rect(window.Bounds.Size).Contains(windowPoint);
            return registration;
        }

        windowPoint = default;
        inside = false;
        return null;
    }

    private static bool EndLeftPress(int x, int y)
    {
        var registration = _leftPress;
        _leftPress = null;
        _dragOffset = null;
        if (registration == null)
        {
            return false;
        }

        if (_leftPressInside)
        {
            registration.LeftMouseUp(registration.Window.PointToClient(new PixelPoint(x, y)));
        }
        else
        {
            registration.ScreenLeftMouseUp(x, y);
        }

        return _leftPressTaken;
    }

    private sealed record Registration(
        Window Window,
        Func<bool> IsEnabled,
        Func<Point, bool> IsDragPoint,
        Func<Point, bool> Click,
        Action<Point> PointerMove,
        Action PointerLeave,
        Action<int, int> ScreenMouseDown,
        Action<int, int> ScreenLeftMouseUp,
        Func<Point, int, bool, bool> Wheel,
        Action<Point> MouseDown,
        Action<Point> LeftMouseUp,
        Func<Point, bool> RightClick);
}
