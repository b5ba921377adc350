/*
 * Draws a translucent red bar whose width is Progress times the control's width; the Progress
 * setter clamps the value to 0..1 and requests a repaint so Render redraws.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System;

namespace Melvalin.Avalonia.Services;

internal sealed class HoverCountdownOverlay : Control
{
    private static readonly IBrush FillBrush = new SolidColorBrush(Color.FromArgb(96, 255, 0, 0));
    private double _progress = 1;

    public double Progress
    {
        get => _progress;
        set
        {
            _progress = Math.Clamp(value, 0, 1);
            InvalidateVisual();
        }
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (_progress <= 0 || Bounds.Width <= 0 || Bounds.Height <= 0)
            return;

        // There is no pen, so there is no outline; with a width of 200 and a progress of 0.25, the
        // bar is 50 wide.
        context.DrawRectangle(
            FillBrush,
            null,
            new Rect(0, 0, Bounds.Width * _progress, Bounds.Height));
    }
}
