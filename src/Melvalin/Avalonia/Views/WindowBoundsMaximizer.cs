using Avalonia;
using Avalonia.Controls;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Expands the borderless window to its screen's working area and back. While expanded, bounds
/// changes are not saved, and the restore bounds are what the window returns to.
/// </summary>
internal sealed class WindowBoundsMaximizer
{
    private readonly Window _window;
    private PixelPoint _restorePosition;
    private Size _restoreSize;

    public WindowBoundsMaximizer(Window window)
    {
        _window = window;
    }

    public bool IsExpanded { get; private set; }

    /// <summary>
    /// True while the window's own bounds are being changed by Toggle.
    /// </summary>
    public bool SuppressBoundsPersistence => IsExpanded || _toggling;

    private bool _toggling;

    public void Toggle()
    {
        _toggling = true;
        try
        {
            if (IsExpanded)
            {
                IsExpanded = false;
                _window.Position = _restorePosition;
                _window.Width = _restoreSize.Width;
                _window.Height = _restoreSize.Height;
                return;
            }

            var screen = _window.Screens.ScreenFromWindow(_window) ?? _window.Screens.Primary;
            if (screen == null)
                return;

            _restorePosition = _window.Position;
            _restoreSize = new Size(_window.Width, _window.Height);
            IsExpanded = true;
            var area = screen.WorkingArea;
            _window.Position = area.Position;
            _window.Width = area.Width / screen.Scaling;
            _window.Height = area.Height / screen.Scaling;
        }
        finally
        {
            _toggling = false;
        }
    }

    public bool TryGetRestoreBounds(out PixelPoint position, out Size size)
    {
        position = _restorePosition;
        size = _restoreSize;
        return IsExpanded;
    }
}
