using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Bars of the recent audio input levels (0..1) shown during a session.
/// </summary>
internal sealed class SessionAudioWaveformView : Control
{
    private const int BarCount = 32;
    private readonly Queue<double> _levels = new();
    private bool _running;

    public void Start()
    {
        _running = true;
        _levels.Clear();
        InvalidateVisual();
    }

    public void Stop()
    {
        _running = false;
        _levels.Clear();
        InvalidateVisual();
    }

    /// <summary>
    /// Called from the audio thread.
    /// </summary>
    public void PushLevel(double level)
    {
        // Posted so _levels changes only on the UI thread, where Render reads it.
        Dispatcher.UIThread.Post(() =>
        {
            // Checked when the post runs: levels posted before Stop but run after it are dropped.
            if (!_running)
                return;

            _levels.Enqueue(Math.Clamp(level, 0, 1));
            while (_levels.Count > BarCount)
                _levels.Dequeue();
            InvalidateVisual();
        });
    }

    public override void Render(DrawingContext context)
    {
        var brush = Application.Current?.FindResource("AppAccentBrush") as IBrush ?? Brushes.SeaGreen;
        var width = Bounds.Width / BarCount;
        // Bars fill from the right. With 10 levels, the oldest is drawn in slot 22 and the newest
        // in slot 31.
        var index = BarCount - _levels.Count;
        foreach (var level in _levels)
        {
            // At least 1 pixel high, so a silent level still shows a line.
            var height = Math.Max(1, level * Bounds.Height);
            context.FillRectangle(brush, new Rect(index * width, (Bounds.Height - height) / 2, Math.Max(1, width - 1), height));
            index++;
        }
    }
}
