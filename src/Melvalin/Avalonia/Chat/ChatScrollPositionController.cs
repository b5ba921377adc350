using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Melvalin.Avalonia.Chat;

/// <summary>
/// Tells the chat whether to follow new messages. Scrolling by the user (wheel, scroll bar, or
/// a reported intent) away from the end pauses following; coming back to the end resumes it when
/// the chat allows. Offsets set through SetScrollOffset never count as the user's.
/// </summary>
internal sealed class ChatScrollPositionController
{
    private readonly ScrollViewer _scrollViewer;
    private readonly Func<double> _getLineHeight;
    private readonly Func<bool> _canResumeAutoScroll;
    private bool _userScrollPending;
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
        // Offsets moved by content growth or a resize are not the user's unless a wheel or
        // reported intent came just before.
        if (_settingOffset
            || e.OffsetDelta.Y == 0
            || (!_userScrollPending && (e.ExtentDelta.Y != 0 || e.ViewportDelta.Y != 0)))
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
