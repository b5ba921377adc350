using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Borderless always-on-top window that scrolls the answer text upward; its size, place, font,
/// speed and opacity come from the TelePrompter* config keys, and its bounds are saved back there.
/// Pointing at it pauses the scrolling, the wheel scrolls by hand.
/// </summary>
internal class TeleprompterWindow : ProtectedWindow, ITeleprompterWindow
{
    /// <summary>
    /// ClipToBounds cuts off text scrolled past the edges. The transparent background makes empty
    /// areas hit-testable, so hovering, the wheel and dragging work there too.
    /// </summary>
    private readonly Canvas _viewport = new() { ClipToBounds = true, Background = Brushes.Transparent };
    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White };
    private readonly TeleprompterTextScroller _scroller;
    /// <summary>
    /// 16 ms gives about 60 scroller updates a second.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(16) };
    private bool _clickThrough;
    private bool _closeOnOutsideClick;
    private bool _hasText;
    private bool _placed;

    public TeleprompterWindow(bool clickThrough)
    {
        Title = "Суфлёр";
        WindowDecorations = WindowDecorations.None;
        Topmost = true;
        ShowInTaskbar = false;
        // Showing the window does not take focus from the window in use.
        ShowActivated = false;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Background = new SolidColorBrush(Color.FromRgb(0x10, 0x10, 0x10));
        _clickThrough = clickThrough;

        _viewport.Children.Add(_text);
        Content = _viewport;
        _scroller = new TeleprompterTextScroller(_viewport, _text);

        // Before the window opens no screen may be known, so a window with no saved place stays
        // unplaced and Opened tries again.
        RestoreFromConfig();
        var config = AppState.Config;
        SetFontSize(config.GetInt("TelePrompterFontSize", 32));
        SetScrollSpeed(config.GetInt("TelePrompterScrollSpeed", 70));
        UpdateOpacity(config.GetDouble("TelePrompterWindowOpacity", 0.7));

        _timer.Tick += (_, _) => _scroller.Update();
        _viewport.SizeChanged += (_, _) => _scroller.RecalculateTextLayout();
        PointerEntered += (_, _) => _scroller.SetHovering(true);
        PointerExited += (_, _) => _scroller.SetHovering(false);
        // Delta.Y is scaled by 120 and rounded, so a delta of 1 passes 120.
        PointerWheelChanged += (_, e) => _scroller.ScrollByWheel((int)Math.Round(e.Delta.Y * 120));
        PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                return;

            // With resizing on, a press at an edge drags that edge; elsewhere it moves the window.
            if (CanResize && GetResizeEdge(e.GetPosition(this)) is { } edge)
                BeginResizeDrag(edge, e);
            else
                BeginMoveDrag(e);
        };
        // Losing activation is how a click in another window is noticed.
        Deactivated += (_, _) =>
        {
            if (_closeOnOutsideClick)
                TeleprompterManager.Hide();
        };
        Opened += (_, _) =>
        {
            // Screens are known only once the window is open.
            if (!_placed)
                RestoreFromConfig();
            _timer.Start();
            // The constructor only stores the flag, so click-through is applied here.
            SetClickThrough(_clickThrough);
        };
        Closed += (_, _) =>
        {
            _timer.Stop();
            TeleprompterManager.NotifyClosed(this);
        };
    }

    private WindowEdge? GetResizeEdge(Point point)
    {
        // This is an 8 px band inside each edge. Corners are matched first, so in a 390×310 window
        // the point (3, 305) gives SouthWest, not West.
        const double grip = 8;
        var left = point.X < grip;
        var right = point.X > Bounds.Width - grip;
        var top = point.Y < grip;
        var bottom = point.Y > Bounds.Height - grip;
        return (left, right, top, bottom) switch
        {
            (true, _, true, _) => WindowEdge.NorthWest,
            (_, true, true, _) => WindowEdge.NorthEast,
            (true, _, _, true) => WindowEdge.SouthWest,
            (_, true, _, true) => WindowEdge.SouthEast,
            (true, _, _, _) => WindowEdge.West,
            (_, true, _, _) => WindowEdge.East,
            (_, _, true, _) => WindowEdge.North,
            (_, _, _, true) => WindowEdge.South,
            _ => null
        };
    }

    public void SetClickThrough(bool clickThrough)
    {
        _clickThrough = clickThrough;
        if (OperatingSystem.IsMacOS())
            MacTeleprompterWindowNative.SetClickThrough(this, clickThrough);
        else
            WindowMousePassthroughService.SetEnabled(this, clickThrough);
    }

    public void SetCloseOnOutsideClick(bool enabled) => _closeOnOutsideClick = enabled;

    /// <summary>
    /// Without resizing, every left press moves the window.
    /// </summary>
    public void SetResizeEnabled(bool enabled) => CanResize = enabled;

    public void UpdatePrompterText(string newText, bool startNewText = false)
    {
        // The first text, or a requested new one, restarts the scroll with the speed from the
        // config. Otherwise only the text is replaced.
        if (startNewText || !_hasText)
            _scroller.Start(newText, AppState.Config.GetInt("TelePrompterScrollSpeed", 70));
        else
            _scroller.UpdateText(newText);
        _hasText = true;
    }

    /// <summary>
    /// The opacity never drops below 0.1, so the window can't vanish: 0.05 becomes 0.1 and 1.5
    /// becomes 1.0.
    /// </summary>
    public void UpdateOpacity(double opacity) => Opacity = Math.Clamp(opacity, 0.1, 1.0);

    public void SetFontSize(int fontSize) => _scroller.SetFontSize(fontSize);

    public void SetScrollSpeed(int speed) => _scroller.SetScrollSpeed(speed);

    /// <summary>
    /// When repeating is off, the scroll stops at the centre once the text ends.
    /// </summary>
    public void SetRepeatMode(bool repeat) => _scroller.StopAtCenterWhenComplete = !repeat;

    public void SaveBoundsNow()
    {
        // This writes into a freshly loaded store and then makes it AppState.Config, so any other
        // object that held the old AppState.Config no longer sees later changes.
        var config = JsonConfigStore.Load();
        config.SetInt("TelePrompterWindowWidth", (int)Math.Round(Width));
        config.SetInt("TelePrompterWindowHeight", (int)Math.Round(Height));
        config.SetDouble("TelePrompterWindowLeft", Position.X);
        config.SetDouble("TelePrompterWindowTop", Position.Y);
        config.Save();
        AppState.Config = config;
    }

    /// <summary>
    /// A saved place of -1 means none: the window then sits centred near the bottom of the
    /// primary screen.
    /// </summary>
    public void RestoreFromConfig()
    {
        var config = AppState.Config;
        Width = config.GetInt("TelePrompterWindowWidth", 390);
        Height = config.GetInt("TelePrompterWindowHeight", 310);
        var left = config.GetDouble("TelePrompterWindowLeft", -1);
        var top = config.GetDouble("TelePrompterWindowTop", -1);
        // Both coordinates must be non-negative. A saved place such as (-1200, 300) on a screen
        // left of the primary counts as none.
        if (left >= 0 && top >= 0)
        {
            Position = new PixelPoint((int)left, (int)top);
            _placed = true;
            return;
        }

        // With no screen known, nothing is placed and _placed stays false.
        if ((Screens.Primary ?? Screens.All.FirstOrDefault()) is { } screen)
        {
            var area = screen.WorkingArea;
            // Width and Height are in device-independent units but Position is in pixels. At
            // scaling 1.5, 390 becomes 585 px, so on a 1920 px area starting at 0 the left edge is
            // (1920 - 585) / 2 = 667, with 40 px left below the window.
            var width = (int)(Width * screen.Scaling);
            var height = (int)(Height * screen.Scaling);
            Position = new PixelPoint(area.X + (area.Width - width) / 2, area.Bottom - height - 40);
            _placed = true;
        }
    }

    public void EnsureAboveProgramWindows()
    {
        // On macOS the native call is tried first; when it returns false, Topmost is toggled as on
        // other systems.
        if (OperatingSystem.IsMacOS() && MacTeleprompterWindowNative.EnsureTopMost(this))
            return;

        // Re-setting Topmost raises the window over other topmost windows of the program.
        Topmost = false;
        Topmost = true;
    }
}

/// <summary>
/// The Windows teleprompter: the same Avalonia window (no separate native window is written).
/// </summary>
internal sealed class TeleprompterNativeWindow : TeleprompterWindow
{
    public TeleprompterNativeWindow(bool clickThrough)
        : base(clickThrough)
    {
    }
}
