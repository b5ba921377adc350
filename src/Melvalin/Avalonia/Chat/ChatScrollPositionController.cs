using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace Melvalin.Avalonia.Chat;

/// <summary>
/// Tells the chat whether to follow new messages. Scrolling by the user (wheel, scroll bar, or
/// a reported intent) away from the end pauses following; coming back to the end resumes it when
/// the chat allows. The viewer reports offset changes after layout, so an offset change counts as
/// the user's only after such input: offsets the chat sets and a child bringing itself into view
/// never do.
/// </summary>
internal sealed class ChatScrollPositionController
{
    private readonly ScrollViewer _scrollViewer;
    private readonly Func<double> _getLineHeight;
    private readonly Func<bool> _canResumeAutoScroll;
    private bool _userScrollPending;
    private bool _scrollBarPressed;
    private bool _settingOffset;

    public ChatScrollPositionController(
        ScrollViewer scrollViewer,
        Func<double> getLineHeight,
        Func<bool> canResumeAutoScroll)
    {
        _scrollViewer = scrollViewer;
        _getLineHeight = getLineHeight;
        _canResumeAutoScroll = canResumeAutoScroll;
        _scrollViewer.ScrollChanged += OnScrollChanged;
        _scrollViewer.AddHandler(InputElement.PointerWheelChangedEvent, (_, _) => NotifyUserScrollIntent(), RoutingStrategies.Tunnel, handledEventsToo: true);
        _scrollViewer.AddHandler(InputElement.PointerPressedEvent, (_, e) => _scrollBarPressed = (e.Source as Visual)?.FindAncestorOfType<ScrollBar>(includeSelf: true)?.TemplatedParent == _scrollViewer, RoutingStrategies.Tunnel, handledEventsToo: true);
        _scrollViewer.AddHandler(InputElement.PointerReleasedEvent, (_, _) => _scrollBarPressed = false, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    public bool IsAutoScrollPaused { get; private set; }

    public void NotifyUserScrollIntent()
    {
        _userScrollPending = true;
    }

    /// <summary>
    /// Within one line of the bottom counts as the end, so a partly shown last line does not
    /// pause following.
    /// </summary>
    public bool IsScrolledToEnd()
    {
        var tolerance = Math.Max(1, _getLineHeight());
        return _scrollViewer.Offset.Y >= GetMaxScrollY() - tolerance;
    }

    public double GetMaxScrollY()
    {
        return Math.Max(0, _scrollViewer.Extent.Height - _scrollViewer.Viewport.Height);
    }

    public void ResumeAutoScroll(bool scrollToEnd)
    {
        IsAutoScrollPaused = false;
        _userScrollPending = false;
        if (scrollToEnd)
        {
            SetScrollOffset(new Vector(_scrollViewer.Offset.X, GetMaxScrollY()));
        }
    }

    public void SetScrollOffset(Vector offset)
    {
        _settingOffset = true;
        try
        {
            _scrollViewer.Offset = offset;
        }
        finally
        {
            _settingOffset = false;
        }
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // Offsets moved by content growth, a resize, the chat or a child's bring-into-view are not
        // the user's unless a wheel, a reported intent or a press on the scroll bar came before.
        if (_settingOffset
            || e.OffsetDelta.Y == 0
            || !(_userScrollPending || _scrollBarPressed))
        {
            return;
        }

        _userScrollPending = false;
        if (!IsScrolledToEnd())
        {
            IsAutoScrollPaused = true;
        }
        else if (_canResumeAutoScroll())
        {
            IsAutoScrollPaused = false;
        }
    }
}
