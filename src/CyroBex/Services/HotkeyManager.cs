/*
 * Routes key presses in the main window to commands on the view model. Initialize stores the view
 * model, builds the handler table and subscribes to ConfigManager.Changed, which triggers a
 * rebuild. Dispose removes that subscription. HandleKeyDown reads the hotkey list from
 * HotkeysConfig on every press and looks for an exact key-and-modifier match. ExecuteAction then
 * queues the matching command on the Avalonia UI thread.
 */
using CyroBex.Utils;
using CyroBex.ViewModels;
using Avalonia.Input;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using Key = Avalonia.Input.Key;
using KeyModifiers = Avalonia.Input.KeyModifiers;

namespace CyroBex.Services
{
    /// <summary>
    /// Менеджер горячих клавиш для MainWindow
    /// </summary>
    public class HotkeyManager : IDisposable
    {
        /// <summary>
        /// Stays null until Initialize runs. While it is null, HandleKeyDown returns false and
        /// ExecuteAction does nothing.
        /// </summary>
        private MainWindowViewModel _viewModel;
        /// <summary>
        /// Maps each action id that has a gesture to a closure that runs that action. The map is
        /// rebuilt from scratch on every reload.
        /// </summary>
        private readonly Dictionary<string, Action> _actionHandlers = new Dictionary<string, Action>();
        private bool _isDisposed;

        /// <summary>
        /// Инициализирует менеджер горячих клавиш
        /// </summary>
        public void Initialize(MainWindowViewModel viewModel)
        {
            _viewModel = viewModel;
            
            // Регистрируем обработчики действий
            ReloadHotkeys();
            // Подписываемся на изменения конфига для обновления кэша
            ConfigManager.Changed += OnConfigChanged;
        }

        /// <summary>
        /// Обработчик изменений конфига
        /// </summary>
        private void OnConfigChanged(CyroBex.Models.UserConfig config)
        {
            // Runs on whatever thread raised Changed. ConfigManager raises it after awaits that
            // use ConfigureAwait(false).
            ReloadHotkeys();
        }

        /// <summary>
        /// Перезагружает горячие клавиши из конфига
        /// </summary>
        public void ReloadHotkeys()
        {
            // Clearing first makes sure that actions removed from the config, or whose gesture was
            // cleared, drop out of the table.
            _actionHandlers.Clear();
            var hotkeys = HotkeysConfig.Load();
            foreach (var action in hotkeys)
            {
                // An action with a null gesture gets no entry, so it cannot be triggered.
                if (action.Gesture == null) continue;

                _actionHandlers[action.Id] = () => ExecuteAction(action.Id);
            }
            Logger.Info($"HotkeyManager: загружено {_actionHandlers.Count} горячих клавиш");
        }

        /// <summary>
        /// Обрабатывает событие нажатия клавиши
        /// </summary>
        public bool HandleKeyDown(KeyEventArgs e)
        {
            if (_isDisposed || _viewModel == null)
                return false;

            var key = e.Key;
            var modifiers = e.KeyModifiers;

            // Load reads the cached config through GetCached, so this involves no network call. A
            // freshly saved gesture applies on the very next key press.
            var hotkeys = HotkeysConfig.Load();
            
            foreach (var action in hotkeys)
            {
                if (action.Gesture == null) continue;
                
                var gesture = action.Gesture;
                // Modifiers must match exactly. With the Alt+E default, pressing Alt+E matches but
                // Ctrl+Alt+E does not. The first match in list order wins.
                if (gesture.Key == key && gesture.KeyModifiers == modifiers)
                {
                    ExecuteAction(action.Id);
                    // True tells the caller the key was consumed, so it should not handle the key
                    // further.
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Выполняет действие по ID
        /// </summary>
        private void ExecuteAction(string actionId)
        {
            if (_viewModel == null)
                return;

            // The command is posted rather than run inline, so the key handler returns at once.
            // Errors are caught inside the posted action.
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    // Any id not listed here reaches default and does nothing.
                    switch (actionId)
                    {
                        case "ToggleRecording":
                            if (_viewModel.ToggleRecordingCommand != null)
                                _viewModel.ToggleRecordingCommand.Execute(null);
                            break;

                        case "TakeScreenshot":
                            if (_viewModel.TakeScreenshotCommand != null)
                                _viewModel.TakeScreenshotCommand.Execute(null);
                            break;

                        case "GetAnswer":
                            if (_viewModel.GetAnswerCommand != null)
                                _viewModel.GetAnswerCommand.Execute(null);
                            break;

                        case "ToggleAudioSource":
                            if (_viewModel.ToggleAudioSourceCommand != null)
                                _viewModel.ToggleAudioSourceCommand.Execute(null);
                            break;

                        default:
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error($"Ошибка выполнения действия горячей клавиши {actionId}", ex);
                }
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Освобождает ресурсы
        /// </summary>
        public void Dispose()
        {
            // A second Dispose call returns here without touching the static event again.
            if (_isDisposed)
                return;

            _isDisposed = true;
            // Changed is a static event and keeps this manager reachable until the handler is
            // removed.
            ConfigManager.Changed -= OnConfigChanged;
            _actionHandlers.Clear();
        }
    }
}
