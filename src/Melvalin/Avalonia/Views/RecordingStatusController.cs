using System;
using System.Collections.Generic;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// The "recording" status of the main window's headers: the status text with the seconds counted
/// since recording began, in every registered view; hidden when recording ends.
/// </summary>
internal sealed class RecordingStatusController
{
    private readonly List<(Control Panel, TextBlock SecondsText)> _views = [];
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly Stopwatch _elapsed = new();
    private string _status = string.Empty;

    public RecordingStatusController(Control panel, TextBlock secondsText)
    {
        AddView(panel, secondsText);
        _timer.Tick += (_, _) => Refresh();
    }

    public void AddView(Control panel, TextBlock secondsText)
    {
        _views.Add((panel, secondsText));
    }

    public void ShowRecordingStatus(string text)
    {
        UiSafe.Do(() =>
        {
            _status = text;
            if (!_elapsed.IsRunning)
                _elapsed.Start();
            _timer.Start();
            Refresh();
            foreach (var view in _views)
                view.Panel.IsVisible = true;
        });
    }

    public void HideRecordingStatus()
    {
        UiSafe.Do(() =>
        {
            _timer.Stop();
            _elapsed.Reset();
            foreach (var view in _views)
                view.Panel.IsVisible = false;
        });
    }

    /// <summary>
    /// Counts the seconds again from zero, for a new manual recording.
    /// </summary>
    public void ResetRecordingTimer()
    {
        UiSafe.Do(() =>
        {
            _elapsed.Restart();
            Refresh();
        });
    }

    private void Refresh()
    {
        var text = $"{_status} {(int)_elapsed.Elapsed.TotalSeconds} с".Trim();
        foreach (var view in _views)
            view.SecondsText.Text = text;
    }
}
