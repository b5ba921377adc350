using System;
using Avalonia;
using Avalonia.Controls;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Drags a slider from window points, for when the window ignores real pointer input (cursor
/// protection forwards the presses and moves as points).
/// </summary>
internal sealed class ProtectedSliderDragController
{
    private readonly Window _window;
    private readonly Slider _slider;
    private bool _dragging;

    public ProtectedSliderDragController(Window window, Slider slider)
    {
        _window = window;
        _slider = slider;
    }

    public bool TryBegin(Point windowPoint)
    {
        // A drag starts only inside the slider's rectangle. Later moves are accepted anywhere, and
        // points past either end clamp to Minimum or Maximum.
        if (!_slider.IsVisible || !_slider.IsEnabled || !TryGetSliderRect(out var rect) || !rect.Contains(windowPoint))
            return false;

        _dragging = true;
        SetValueAt(windowPoint, rect);
        return true;
    }

    public bool TryUpdate(Point windowPoint)
    {
        if (!_dragging || !TryGetSliderRect(out var rect))
            return false;

        SetValueAt(windowPoint, rect);
        return true;
    }

    public bool Finish(Point windowPoint)
    {
        if (!_dragging)
            return false;

        // The release point is applied before the flag is cleared, because TryUpdate ignores
        // points once _dragging is false.
        TryUpdate(windowPoint);
        _dragging = false;
        return true;
    }

    private bool TryGetSliderRect(out Rect rect)
    {
        rect = default;
        // TranslatePoint gives null when the slider is not in the window's visual tree, and then
        // no drag can start or continue.
        if (_slider.TranslatePoint(new Point(0, 0), _window) is not { } topLeft)
            return false;

        rect = new Rect(topLeft, _slider.Bounds.Size);
        // A zero-width rectangle is rejected because SetValueAt divides by the width.
        return rect.Width > 0;
    }

    private void SetValueAt(Point windowPoint, Rect rect)
    {
        var ratio = Math.Clamp((windowPoint.X - rect.X) / rect.Width, 0, 1);
        var value = _slider.Minimum + ratio * (_slider.Maximum - _slider.Minimum);
        if (_slider.TickFrequency > 0)
            value = _slider.Minimum + Math.Round((value - _slider.Minimum) / _slider.TickFrequency) * _slider.TickFrequency;

        _slider.Value = Math.Clamp(value, _slider.Minimum, _slider.Maximum);
    }
}
