/*
 * Drives an hours-and-minutes balance display while a session runs. StartAsync fetches the balance
 * once and then starts two timers. One re-fetches from the server every minute. The other ticks
 * every second, toggling the colon and counting the cached seconds down locally so the display
 * keeps moving between fetches. Each fetch overwrites the local countdown with the server value.
 * Timer callbacks run off the UI thread, so every UI callback is posted to the Avalonia
 * dispatcher. StopAsync stops the timers and does a last fetch, which leaves a steady colon.
 */
using CyroBex.Utils;
using CyroBex.Models;
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace CyroBex.Services
{
    public class BalanceUpdater : IDisposable
    {
        private readonly Action<string> _updateBalanceText;
        private readonly Func<Task<Balance?>> _refreshBalanceAsync;
        private readonly Action? _onBalanceZero;
        private readonly Action<int>? _updateBalanceColor;
        private Timer? _refreshTimer;
        private Timer? _blinkTimer;
        /// <summary>
        /// Display state shared by the timer callbacks and the fetch path. _lastVoiceBalanceSeconds
        /// drives the countdown, and the hours and minutes are derived from it.
        /// </summary>
        private int _lastHours = 0;
        private int _lastMinutes = 0;
        private int _lastVoiceBalanceSeconds = 0;
        private bool _isSessionActive = false;
        private bool _colonsVisible = true; // Для мигания двоеточия

        /// <summary>
        /// Only the text updater and the fetch function are required; the zero-balance and color
        /// callbacks may be null.
        /// </summary>
        public BalanceUpdater(Action<string> updateBalanceText, Func<Task<Balance?>> refreshBalanceAsync, Action? onBalanceZero = null, Action<int>? updateBalanceColor = null)
        {
            _updateBalanceText = updateBalanceText;
            _refreshBalanceAsync = refreshBalanceAsync;
            _onBalanceZero = onBalanceZero;
            _updateBalanceColor = updateBalanceColor;
        }

        public async Task StartAsync()
        {
            // Set before the first fetch so that the zero-balance check inside it can fire.
            _isSessionActive = true;
            
            // Сразу загружаем баланс для правильного отображения времени
            await RefreshBalanceFromServerAsync();
            // A stop during that first fetch leaves no timers behind.
            if (!_isSessionActive)
            {
                return;
            }

            // Обновляем баланс с сервера каждые 60 секунд
            _refreshTimer = new Timer(async _ =>
            {
                if (_isSessionActive)
                {
                    await RefreshBalanceFromServerAsync();
                }
            }, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));

            // Таймер для мигания двоеточия (каждую секунду)
            _blinkTimer = new Timer(_ =>
            {
                if (_isSessionActive)
                {
                    _colonsVisible = !_colonsVisible;
                    
                    // Уменьшаем оставшееся время на 1 секунду для обратного отсчета
                    if (_lastVoiceBalanceSeconds > 0)
                    {
                        // Example: 3661 seconds becomes 3660, which gives 1 hour and 1 minute,
                        // shown as 01:01 or "01 01" depending on the blink.
                        _lastVoiceBalanceSeconds--;
                        _lastHours = _lastVoiceBalanceSeconds / 3600;
                        _lastMinutes = (_lastVoiceBalanceSeconds % 3600) / 60;
                        
                        // Обновляем цвет границы в зависимости от времени
                        if (_updateBalanceColor != null)
                        {
                            // The lambda reads the field when it runs on the UI thread, not at the
                            // moment it is posted.
                            Dispatcher.UIThread.Post(() => _updateBalanceColor(_lastVoiceBalanceSeconds), DispatcherPriority.Normal);
                        }
                    }
                    
                    UpdateBalanceDisplay();
                }
            }, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        }

        /// <summary>
        /// Принудительно обновляет баланс с сервера (для использования после запроса/ответа)
        /// </summary>
        public async Task RefreshBalanceFromServerAsync()
        {
            try
            {
                var balance = await _refreshBalanceAsync();
                if (balance != null)
                {
                    // Сервер присылает voiceBalance в секундах
                    var voiceBalance = balance.VoiceBalance ?? 0L;
                    // The server value replaces the local countdown. Example: 3725 seconds gives
                    // 3725/3600 = 1 hour and 125/60 = 2 minutes, shown as 01:02.
                    _lastVoiceBalanceSeconds = (int)voiceBalance;
                    _lastHours = (int)(voiceBalance / 3600);
                    _lastMinutes = (int)((voiceBalance % 3600) / 60);
                    
                    UpdateBalanceDisplay();
                    
                    // Обновляем цвет границы в зависимости от времени
                    if (_updateBalanceColor != null)
                    {
                        Dispatcher.UIThread.Post(() => _updateBalanceColor((int)voiceBalance), DispatcherPriority.Normal);
                    }
                    
                    // Проверяем баланс только если сессия активна
                    if (_isSessionActive && voiceBalance <= 0 && _onBalanceZero != null)
                    {
                        Dispatcher.UIThread.Post(() => _onBalanceZero(), DispatcherPriority.Normal);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка обновления баланса", ex);
            }
        }

        private void UpdateBalanceDisplay()
        {
            // The separator blinks only during an active session; otherwise it is always a colon.
            var separator = _isSessionActive ? (_colonsVisible ? ":" : " ") : ":";
            var formatted = $"{_lastHours:D2}{separator}{_lastMinutes:D2}";

            Dispatcher.UIThread.Post(() => _updateBalanceText(formatted), DispatcherPriority.Normal);
        }

        public async Task StopAsync()
        {
            // The flag is cleared first so that a timer callback firing after this point skips its
            // work. The timers are disposed next, and the final fetch runs last.
            _isSessionActive = false;
            _colonsVisible = true;
            _refreshTimer?.Dispose();
            _blinkTimer?.Dispose();
            _refreshTimer = null;
            _blinkTimer = null;
            // Принудительно обновляем баланс с сервера перед выводом
            await RefreshBalanceFromServerAsync();
            UpdateBalanceDisplay();
        }


        /// <summary>
        /// Stops the timers like StopAsync but does no final fetch or display update.
        /// </summary>
        public void Dispose()
        {
            _isSessionActive = false;
            _refreshTimer?.Dispose();
            _blinkTimer?.Dispose();
        }
    }
}
