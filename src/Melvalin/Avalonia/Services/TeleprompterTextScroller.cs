/*
 * Scrolls a TextBlock upward in a viewport by setting its Canvas position, driven by a caller that
 * polls Update. The position is _startY minus elapsed seconds times speed. Elapsed time is the
 * banked _elapsedBeforePause plus the running stopwatch. Hovering, speed changes and wheel
 * scrolling move time into or out of the bank so the position does not jump. A new text waits
 * through an initial pause read from config. Text that fits the viewport is held at the top.
 * Longer text either stops when its bottom reaches the viewport bottom or loops back to the start.
 * UpdateText appends in place when the new text extends the old first line, and restarts
 * otherwise.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;

namespace Melvalin.Avalonia.Services;

internal sealed class TeleprompterTextScroller
{
    /// <summary>
    /// When true, scrolling stops once the text's bottom reaches the viewport bottom. When false,
    /// it jumps back to the start after the text has fully left the top.
    /// </summary>
    public bool StopAtCenterWhenComplete { get; set; } = true;

    /// <summary>
    /// The text is placed 40 px from the left, and its width is the viewport width minus 80.
    /// </summary>
    private const double TextMargin = 40;

    private readonly Control _viewport;
    private readonly TextBlock _textBlock;

    private string _text = string.Empty;
    private double _scrollSpeed = 50.0;
    private double _currentY;
    private double _textHeight;
    private System.Diagnostics.Stopwatch? _stopwatch;
    /// <summary>
    /// Seconds of scrolling banked before the stopwatch's current run; Update adds the two
    /// together.
    /// </summary>
    private double _elapsedBeforePause;
    /// <summary>
    /// True while scrolling is held at _pauseY, either because the text fits or because the end was
    /// reached.
    /// </summary>
    private bool _pauseAtCenter;
    private double _pauseY;
    private DispatcherTimer? _pendingScrollTimer;
    /// <summary>
    /// True during the delay before a new text starts scrolling; _pauseStart records when that
    /// delay began.
    /// </summary>
    private bool _inInitialPause;
    private DateTime? _pauseStart;
    private double _startY;
    private bool _isHovering;

    public TeleprompterTextScroller(Control viewport, TextBlock textBlock)
    {
        _viewport = viewport ?? throw new ArgumentNullException(nameof(viewport));
        _textBlock = textBlock ?? throw new ArgumentNullException(nameof(textBlock));
    }

    private double ViewportHeight => Math.Max(0, _viewport.Bounds.Height);

    public void SetHovering(bool hover)
    {
        if (hover == _isHovering)
        {
            return;
        }

        _isHovering = hover;
        // The hover flag is recorded even while paused, so Update stays frozen if hover continues
        // after the pause ends. Hovering banks the running time and stops the stopwatch; leaving
        // restarts it from zero, so no time is counted while hovered.
        if (_stopwatch == null || _inInitialPause || _pauseAtCenter)
        {
            return;
        }

        if (hover)
        {
            _elapsedBeforePause += _stopwatch.Elapsed.TotalSeconds;
            _stopwatch.Stop();
        }
        else
        {
            _stopwatch.Restart();
        }
    }

    public void Start(string text, double speedPxPerSec = 50.0)
    {
        _pendingScrollTimer?.Stop();
        _pendingScrollTimer = null;
        _text = text;
        _scrollSpeed = speedPxPerSec;

        UiSafe.Do(_textBlock, () => _textBlock.Text = _text);

        RecalculateTextLayout();
        var vh = ViewportHeight;

        // A viewport that is not laid out yet gets the initial pause, just like long text; Update
        // checks the fit later.
        if (vh <= 0)
        {
            _currentY = 0;
            _startY = _currentY;
            _inInitialPause = true;
            _pauseStart = DateTime.Now;
            _pauseAtCenter = false;
            _elapsedBeforePause = 0;
            _stopwatch = System.Diagnostics.Stopwatch.StartNew();
            ApplyPosition();
            return;
        }

        // Text that fits skips the initial pause and is held at the top right away; an append
        // through UpdateText can release it.
        if (_textHeight <= vh)
        {
            _currentY = 0;
            _startY = _currentY;
            _pauseAtCenter = true;
            _pauseY = _currentY;
            _inInitialPause = false;
            _pauseStart = null;
            _elapsedBeforePause = 0;
            _stopwatch = System.Diagnostics.Stopwatch.StartNew();
            ApplyPosition();
            return;
        }

        _currentY = 0;
        _startY = _currentY;
        _inInitialPause = true;
        _pauseStart = DateTime.Now;
        _pauseAtCenter = false;
        _elapsedBeforePause = 0;
        _stopwatch = System.Diagnostics.Stopwatch.StartNew();
        ApplyPosition();
    }

    public void StartNewText(string newText)
    {
        Start(newText, _scrollSpeed);
    }

    public void UpdateText(string newText)
    {
        if (newText == _text)
        {
            return;
        }

        // An append is recognised when the old text is non-empty, the new text is longer, and the
        // new first line starts with the old one. For example, "Hello" to "Hello world" updates in
        // place, but "Hello" to "Help me" restarts.
        var oldFirstLine = _text.Split('\n').FirstOrDefault() ?? string.Empty;
        var newFirstLine = newText.Split('\n').FirstOrDefault() ?? string.Empty;

        if (!string.IsNullOrEmpty(_text) && newText.Length > _text.Length
                                         && newFirstLine.StartsWith(oldFirstLine, StringComparison.Ordinal))
        {
            _text = newText;
            UiSafe.Do(_textBlock, () => _textBlock.Text = _text);
            RecalculateTextLayout();
        }
        else
        {
            Start(newText, _scrollSpeed);
            return;
        }

        // Resuming happens only from the held state. A 2-second timer restarts scrolling from
        // _pauseY, and each new append resets the timer, so appends under 2 s apart keep the text
        // held.
        if (!_pauseAtCenter)
        {
            return;
        }

        _pendingScrollTimer?.Stop();
        _pendingScrollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _pendingScrollTimer.Tick += (_, _) =>
        {
            _pendingScrollTimer?.Stop();
            _pendingScrollTimer = null;
            _pauseAtCenter = false;
            _currentY = _pauseY;
            _stopwatch = System.Diagnostics.Stopwatch.StartNew();
            ApplyPosition();
        };

        _pendingScrollTimer.Start();
    }

    public void CancelInitialPause()
    {
        if (!_inInitialPause)
        {
            return;
        }

        _inInitialPause = false;
        _pauseStart = null;
        _elapsedBeforePause = 0;
        _stopwatch?.Restart();
    }

    /// <summary>
    /// Returns true when it positioned the text on this call and false while paused, held or
    /// hovered. The initial pause length is re-read from config on every call, default 3 s.
    /// </summary>
    public bool Update()
    {
        if (_inInitialPause)
        {
            var pause = AppState.Config.GetDouble("TelePrompterInitialPause", 3.0);
            if (_pauseStart != null && (DateTime.Now - _pauseStart.Value).TotalSeconds < pause)
            {
                return false;
            }

            _inInitialPause = false;
            _pauseStart = null;
            _elapsedBeforePause = 0;
            _stopwatch?.Restart();
        }

        if (_stopwatch == null || _pauseAtCenter || _isHovering)
        {
            return false;
        }

        // For example, with _startY 0, 2.5 s elapsed and a speed of 50 px/s, the position is -125.
        var totalElapsed = _elapsedBeforePause + _stopwatch.Elapsed.TotalSeconds;
        _currentY = _startY - totalElapsed * _scrollSpeed;

        var bottom = _currentY + _textHeight;
        var vh = ViewportHeight;
        if (StopAtCenterWhenComplete)
        {
            if (_textHeight <= vh)
            {
                _currentY = 0;
                _pauseAtCenter = true;
                _pauseY = _currentY;
                _elapsedBeforePause = totalElapsed;
                ApplyPosition();
                return true;
            }

            // For example, with a 400 px viewport and 1000 px of text, scrolling stops once the
            // position reaches -600 and is snapped to exactly -600.
            if (bottom <= vh)
            {
                _currentY = vh - _textHeight;
                _pauseAtCenter = true;
                _pauseY = _currentY;
                _elapsedBeforePause = totalElapsed;
                ApplyPosition();
                return true;
            }
        }
        else
        {
            // A bottom below 0 means the whole text is above the viewport, so the bank and
            // stopwatch reset and scrolling restarts at _startY.
            if (bottom < 0)
            {
                _elapsedBeforePause = 0;
                _stopwatch.Restart();
                _currentY = _startY;
            }
        }

        ApplyPosition();
        return true;
    }

    public void RecalculateTextLayout()
    {
        UiSafe.Do(_textBlock, () =>
        {
            // The block is measured with unbounded height, so DesiredSize gives the full wrapped
            // text height that the end checks in Update rely on.
            var availableWidth = Math.Max(0, _viewport.Bounds.Width - TextMargin * 2);

            _textBlock.Width = availableWidth;
            _textBlock.Measure(new Size(availableWidth, double.PositiveInfinity));
            _textHeight = _textBlock.DesiredSize.Height;

            ApplyPosition();
        });
    }

    public void SetFontSize(int fontSize)
    {
        UiSafe.Do(_textBlock, () =>
        {
            _textBlock.FontSize = fontSize;
            RecalculateTextLayout();
        });
    }

    public void SetScrollSpeed(int speed)
    {
        // Speed is floored at 1 px/s, which also guards the division below.
        double newSpeed = Math.Max(1, speed);
        // Rescales the banked elapsed time so the current position is kept at the new speed.
        if (_stopwatch != null && !_inInitialPause && !_pauseAtCenter && !_isHovering)
        {
            _elapsedBeforePause += _stopwatch.Elapsed.TotalSeconds;
            _stopwatch.Restart();
        }

        // Position equals elapsed times speed. For example, 10 s at 50 px/s is 500 px; at 100 px/s
        // the bank becomes 5 s, which is still 500 px.
        _elapsedBeforePause = _elapsedBeforePause * _scrollSpeed / newSpeed;
        _scrollSpeed = newSpeed;
    }

    public void ScrollByWheel(int delta)
    {
        // One standard 120-unit wheel notch moves the text 30 px, and a positive delta moves it
        // back toward the start. The position is clamped between min(viewport − textHeight,
        // _startY) and _startY.
        var deltaY = 30.0 * (delta / 120.0);
        _currentY += deltaY;
        var maxY = _startY;
        var minY = Math.Min(ViewportHeight - _textHeight, _startY);
        _currentY = Math.Min(Math.Max(_currentY, minY), maxY);
        if (_stopwatch != null)
        {
            _pauseAtCenter = false;
            // The bank is rebuilt from the new position so timed scrolling continues from there;
            // for example, -300 px at 50 px/s gives 6 s. Any hold at the end is released.
            _elapsedBeforePause = Math.Max(0, (_startY - _currentY) / Math.Max(1.0, _scrollSpeed));
            if (!_isHovering)
            {
                _stopwatch.Restart();
            }
        }

        ApplyPosition();
    }

    private void ApplyPosition()
    {
        UiSafe.Do(_textBlock, () =>
        {
            // These attached properties take effect only when the text block's parent is a Canvas.
            Canvas.SetLeft(_textBlock, TextMargin);
            Canvas.SetTop(_textBlock, _currentY);
        });
    }
}
