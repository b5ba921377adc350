using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Answer and shot buttons that fire when the pointer rests on them, so they work without a click
/// (a click would show on a shared screen). Answer buttons act only during a session; a
/// delayed answer button waits longer before it fires.
/// </summary>
internal sealed class HoverActionController
{
    private static readonly TimeSpan HoverDelay = TimeSpan.FromMilliseconds(700);
    private static readonly TimeSpan DelayedHoverDelay = TimeSpan.FromMilliseconds(1200);

    private readonly Window _window;
    private readonly Func<bool> _sessionInProgress;
    private readonly List<(Button Button, bool IsShot, TimeSpan Delay)> _buttons = [];
    private readonly DispatcherTimer _timer = new();
    private Button? _currentButton;
    private bool _answerEnabled;
    private bool _shotEnabled;

    public HoverActionController(Window window, Func<bool> sessionInProgress)
    {
        _window = window;
        _sessionInProgress = sessionInProgress;
        _timer.Tick += (_, _) => FireCurrent();
    }

    public void RegisterAnswerButton(Button? button) => Register(button, false, HoverDelay);

    public void RegisterDelayedAnswerButton(Button? button) => Register(button, false, DelayedHoverDelay);

    public void RegisterShotButton(Button? button) => Register(button, true, HoverDelay);

    public void ApplySettings(bool answerEnabled, bool shotEnabled)
    {
        _answerEnabled = answerEnabled;
        _shotEnabled = shotEnabled;
        if (!answerEnabled && !shotEnabled)
            EndCurrentHover();
    }

    public void ApplyVisualState()
    {
        if (_currentButton is { IsEnabled: false })
            EndCurrentHover();
    }

    /// <summary>
    /// Pointer moves arrive here while the window ignores real pointer input (cursor protection).
    /// </summary>
    public void HandleProtectedPointerMove(Point windowPoint)
    {
        foreach (var entry in _buttons)
        {
            if (entry.Button.TranslatePoint(new Point(0, 0), _window) is { } topLeft
                && new Rect(topLeft, entry.Button.Bounds.Size).Contains(windowPoint))
            {
                Begin(entry.Button);
                return;
            }
        }

        EndCurrentHover();
    }

    public void EndCurrentHover()
    {
        _timer.Stop();
        _currentButton = null;
    }

    private void Register(Button? button, bool isShot, TimeSpan delay)
    {
        if (button == null || _buttons.Exists(x => ReferenceEquals(x.Button, button)))
            return;

        _buttons.Add((button, isShot, delay));
        button.PointerEntered += (_, _) => Begin(button);
        button.PointerExited += (_, _) =>
        {
            if (ReferenceEquals(_currentButton, button))
                EndCurrentHover();
        };
    }

    private void Begin(Button button)
    {
        if (ReferenceEquals(_currentButton, button))
            return;

        EndCurrentHover();
        var entry = _buttons.Find(x => ReferenceEquals(x.Button, button));
        if (!button.IsVisible || !button.IsEnabled || !(entry.IsShot ? _shotEnabled : _answerEnabled && _sessionInProgress()))
            return;

        _currentButton = button;
        _timer.Interval = entry.Delay;
        _timer.Start();
    }

    private void FireCurrent()
    {
        var button = _currentButton;
        EndCurrentHover();
        if (button is { IsVisible: true, IsEnabled: true })
            button.RaiseEvent(new global::Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
    }
}
