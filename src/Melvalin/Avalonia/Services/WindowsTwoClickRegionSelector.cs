using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Rectangle = System.Drawing.Rectangle;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Region selection by two clicks on a see-through window laid over the screens: the first click
/// fixes a corner, the frame follows the pointer, the second click completes the region; Escape
/// cancels. With a virtual cursor bound and enabled, its position counts instead of the pointer's.
/// </summary>
internal static class WindowsTwoClickRegionSelector
{
    /// <summary>
    /// SelectRegionAsync sets and clears the selection and overlay on the UI thread, and only one
    /// pair is current at a time.
    /// </summary>
    private static Func<(bool Enabled, int X, int Y)>? _virtualCursorProvider;
    private static Window? _overlay;
    private static TwoClickRegion? _selection;

    public static bool IsActive => _selection != null;

    public static void BindVirtualCursorProvider(Func<(bool Enabled, int X, int Y)> provider)
    {
        _virtualCursorProvider = provider;
    }

    public static Task<Rectangle?> SelectRegionAsync(int left, int top, int width, int height)
    {
        return Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // A selection already running is cancelled before the new one becomes current.
            CancelActiveSelection();
            var selection = new TwoClickRegion(left, top, width, height);
            _selection = selection;
            // The overlay covers only the on-screen part, while the selection keeps the requested
            // bounds.
            _overlay = CreateOverlay(selection, ClipToScreens(left, top, width, height));
            _overlay.Show();
            try
            {
                return await selection.Task;
            }
            finally
            {
                // Cleanup happens only if this selection is still current, so a newer call's
                // overlay and selection are not cleared.
                if (ReferenceEquals(_selection, selection))
                {
                    _overlay?.Close();
                    _overlay = null;
                    _selection = null;
                }
            }
        });
    }

    public static void CancelActiveSelection()
    {
        _selection?.Cancel();
    }

    private static Window CreateOverlay(TwoClickRegion selection, PixelRect area)
    {
        var frame = new global::Avalonia.Controls.Shapes.Rectangle { Stroke = Brushes.OrangeRed, StrokeThickness = 2, IsVisible = false };
        var canvas = new Canvas { Background = new SolidColorBrush(Colors.Black, 0.15) };
        canvas.Children.Add(frame);
        var overlay = new Window
        {
            WindowDecorations = WindowDecorations.None,
            Topmost = true,
            ShowInTaskbar = false,
            CanResize = false,
            Background = Brushes.Transparent,
            TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
            Position = area.Position,
            Cursor = new Cursor(StandardCursorType.Cross),
            Content = canvas
        };
        // Size is set once the window has opened, from pixels divided by RenderScaling. For
        // example, 3840 px at scaling 2 gives a width of 1920.
        overlay.Opened += (_, _) =>
        {
            overlay.Width = area.Width / overlay.RenderScaling;
            overlay.Height = area.Height / overlay.RenderScaling;
        };
        overlay.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
                selection.Cancel();
        };
        overlay.PointerPressed += (_, e) =>
        {
            // Click receives screen pixels, or the virtual cursor position when that cursor is
            // enabled.
            var screen = CurrentScreenPoint(overlay, e.GetPosition(overlay));
            selection.Click(screen.X, screen.Y);
        };
        overlay.PointerMoved += (_, e) =>
        {
            // Before the first click there is no frame to draw.
            if (selection.FirstCorner is not { } first)
                return;

            // Both corners pass through screen pixels back to client coordinates, so the frame
            // lines up with either the pointer or the virtual cursor.
            var corner = overlay.PointToClient(new PixelPoint(first.X, first.Y));
            var current = overlay.PointToClient(CurrentScreenPoint(overlay, e.GetPosition(overlay)));
            // Min and Abs keep the frame's size non-negative whichever way the pointer moves from
            // the first corner.
            Canvas.SetLeft(frame, Math.Min(corner.X, current.X));
            Canvas.SetTop(frame, Math.Min(corner.Y, current.Y));
            frame.Width = Math.Abs(current.X - corner.X);
            frame.Height = Math.Abs(current.Y - corner.Y);
            frame.IsVisible = true;
        };
        return overlay;
    }

    private static PixelPoint CurrentScreenPoint(Window overlay, global::Avalonia.Point pointerPosition)
    {
        var virtualCursor = _virtualCursorProvider?.Invoke();
        return virtualCursor is { Enabled: true } cursor
            ? new PixelPoint(cursor.X, cursor.Y)
            : overlay.PointToScreen(pointerPosition);
    }

    /// <summary>
    /// The part of the requested area that lies on the screens; the whole desktop when unrestricted.
    /// </summary>
    private static PixelRect ClipToScreens(int left, int top, int width, int height)
    {
        // Screens come from the main window. Without any, a fixed 1920×1080 area at the origin
        // stands in for the desktop.
        var screens = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Screens.All;
        var desktop = screens is { Count: > 0 }
            ? screens.Select(s => s.Bounds).Aggregate((a, b) => a.Union(b))
            : new PixelRect(0, 0, 1920, 1080);
        // The sums are taken in long so left + width cannot overflow int. The minimum is at most
        // desktop.Right, so the cast back fits.
        var right = (int)Math.Min(desktop.Right, (long)left + width);
        var bottom = (int)Math.Min(desktop.Bottom, (long)top + height);
        var x = Math.Max(desktop.X, left);
        var y = Math.Max(desktop.Y, top);
        // Each side is at least 1, so an area entirely off the screens still gives a 1×1
        // rectangle. For example, with a desktop from 0 to 1920, left 1800 and width 400 give x
        // 1800 and width 120.
        return new PixelRect(x, y, Math.Max(1, right - x), Math.Max(1, bottom - y));
    }
}
