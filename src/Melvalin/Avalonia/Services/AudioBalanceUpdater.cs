/*
 * Keeps a TextBlock showing the user's remaining audio balance and, in one configuration, watches
 * for the balance going negative. StartAsync fetches the balance once, then starts two timers. One
 * re-fetches every minute; the other flips a shared colon flag every second and redraws hours and
 * minutes with the colon shown or made transparent. The fetched hours and minutes and the colon,
 * running and fetch-failed flags are shared between timer callbacks and callers, under _stateLock.
 * StopAsync disposes the timers and leaves a static display, and OnZeroBalance is raised from a
 * timer callback.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Threading;
using ChatWindow.Localization;

namespace Melvalin.Avalonia.Services;

internal sealed class AudioBalanceUpdater : IDisposable
{
    private readonly TextBlock _balanceTextBlock;
    private readonly string _userId;
    private readonly object _stateLock = new();
    private Timer? _refreshTimer;
    private Timer? _blinkTimer;
    private Timer? _balanceCheckTimer;
    private long _lastHours;
    private long _lastMinutes;
    private bool _colonVisible = true;
    private bool _running;
    private bool _disposed;
    private bool _fetchFailed;

    public AudioBalanceUpdater(TextBlock balanceTextBlock, string userId)
    {
        _balanceTextBlock = balanceTextBlock;
        _userId = userId;
    }

    public event Action? OnZeroBalance;

    public async Task StartAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Disposing the timers from any earlier start stops repeated StartAsync calls from
        // stacking timers.
        DisposeTimers();
        lock (_stateLock)
        {
            _running = true;
        }

        await RefreshBalanceFromServerAsync().ConfigureAwait(false);
        lock (_stateLock)
        {
            // StopAsync or Dispose may run during the awaited fetch; returning here keeps timers
            // from being created after them.
            if (_disposed || !_running)
            {
                return;
            }
        }

        // The first re-fetch comes one minute after start, because the initial fetch has just
        // completed.
        _refreshTimer = new Timer(async _ => await RefreshBalanceFromServerAsync().ConfigureAwait(false), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        // This timer starts at once and toggles before drawing, so its first tick hides the colon,
        // because the flag starts true.
        _blinkTimer = new Timer(_ =>
        {
            lock (_stateLock)
            {
                _colonVisible = !_colonVisible;
            }

            UpdateBlinkingBalanceDisplay();
        }, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));

        RuntimeConfiguration config = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig();
        // The five-second negative-balance check is created only for the multi-language model in
        // manual mode, and its callback re-reads the configuration on each tick.
        if (config.SttModel == Models.SttModel.MULTI_LANG && config.MultiLangModelMode == Models.MultilLangModelMode.MANUAL)
        {
            _balanceCheckTimer = new Timer(
                async _ => await CheckBalanceAndStopIfZeroAsync().ConfigureAwait(false),
                null,
                TimeSpan.FromSeconds(5),
                TimeSpan.FromSeconds(5)
            );
        }
    }

    public async Task RefreshBalanceFromServerAsync()
    {
        try
        {
            long seconds = await BalanceService.Instance.GetBalanceSecondsAsync(_userId).ConfigureAwait(false);
            lock (_stateLock)
            {
                // Seconds below a whole minute are discarded, so 7530 seconds is stored as 2 h 5
                // min.
                _lastHours = seconds / 3600;
                _lastMinutes = (seconds % 3600) / 60;
                _fetchFailed = false;
            }

            UpdateBlinkingBalanceDisplay();
        }
        catch
        {
            // A failure sets _fetchFailed, which makes UpdateBlinkingBalanceDisplay skip redraws,
            // so the error text stays until a fetch succeeds.
            lock (_stateLock)
            {
                _fetchFailed = true;
            }

            TryUpdatePlainText(AudioBalanceTextFormatter.FormatError());
        }
    }

    public Task StopAsync()
    {
        lock (_stateLock)
        {
            _running = false;
        }

        DisposeTimers();
        // With its default arguments Format uses a space separator, so the stopped display shows
        // no colon.
        UpdatePlainBalanceDisplay();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // Once _disposed is set, later StartAsync calls return at once.
        _disposed = true;
        DisposeTimers();
    }

    private async Task CheckBalanceAndStopIfZeroAsync()
    {
        try
        {
            if (!AppState.SessionInProgress)
            {
                return;
            }

            RuntimeConfiguration config = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig();
            if (config.SttModel != Models.SttModel.MULTI_LANG || config.MultiLangModelMode != Models.MultilLangModelMode.MANUAL)
            {
                return;
            }

            long balanceSeconds = await BalanceService.Instance.GetBalanceSecondsAsync(_userId).ConfigureAwait(false);
            // Only a strictly negative balance fires the event; zero does not. It fires again on
            // every five-second tick while the balance stays negative and a session is in
            // progress.
            if (balanceSeconds < 0)
            {
                LogHelper.Log($"Баланс ушел ниже нуля ({balanceSeconds} секунд), останавливаем сессию");
                OnZeroBalance?.Invoke();
            }
        }
        catch (Exception ex)
        {
            LogHelper.Log("Ошибка проверки баланса: " + ex.Message);
        }
    }

    private void UpdateBlinkingBalanceDisplay()
    {
        long hours;
        long minutes;
        bool colonVisible;
        lock (_stateLock)
        {
            // Skipping while stopped keeps blink ticks that race with StopAsync from overwriting
            // the plain display, and skipping after a failed fetch preserves the error text.
            if (!_running || _fetchFailed)
            {
                return;
            }

            hours = _lastHours;
            minutes = _lastMinutes;
            colonVisible = _colonVisible;
        }

        long seconds = hours * 3600 + minutes * 60;
        TryUpdateBlinkingText(seconds, colonVisible);
    }

    private void UpdatePlainBalanceDisplay()
    {
        long hours;
        long minutes;
        lock (_stateLock)
        {
            hours = _lastHours;
            minutes = _lastMinutes;
            // Resetting the flag makes every later start begin the blink cycle from the same
            // state.
            _colonVisible = true;
        }

        long seconds = hours * 3600 + minutes * 60;
        TryUpdatePlainText(AudioBalanceTextFormatter.Format(seconds));
    }

    private void TryUpdateBlinkingText(long seconds, bool colonVisible)
    {
        UiSafe.Do(_balanceTextBlock, () =>
        {
            if (!AudioBalanceTextFormatter.TryFormatParts(seconds, out AudioBalanceTextFormatter.BalanceParts parts))
            {
                // An hour count of 999 clears the text instead of drawing runs.
                SetPlainText(string.Empty);
                return;
            }

            var inlines = new InlineCollection
            {
                new Run(parts.Label),
                new Run(parts.Hours)
            };

            var colonRun = new Run(":");
            if (colonVisible)
            {
                if (_balanceTextBlock.Foreground is { } foreground)
                {
                    colonRun.Foreground = foreground;
                }
            }
            else
            {
                // A transparent colon still takes up its width, so hours and minutes do not shift
                // as it blinks.
                colonRun.Foreground = Brushes.Transparent;
            }
            inlines.Add(colonRun);
            inlines.Add(new Run(parts.Minutes));

            // Clearing Text removes plain text left by SetPlainText before the runs take over.
            _balanceTextBlock.Text = null;
            _balanceTextBlock.Inlines = inlines;
        });
    }

    private void TryUpdatePlainText(string text)
    {
        UiSafe.Do(_balanceTextBlock, () => SetPlainText(text));
    }

    private void SetPlainText(string text)
    {
        _balanceTextBlock.Inlines?.Clear();
        _balanceTextBlock.Text = text;
    }

    private void DisposeTimers()
    {
        _refreshTimer?.Dispose();
        _blinkTimer?.Dispose();
        _balanceCheckTimer?.Dispose();
        // Nulling the fields makes repeated calls harmless.
        _refreshTimer = null;
        _blinkTimer = null;
        _balanceCheckTimer = null;
    }
}
