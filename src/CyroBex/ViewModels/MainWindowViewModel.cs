/*
 * Backs the main window: it holds the bindable state for theme, chat font size, audio source,
 * prompt list, balance and recording status, and routes the window's commands to the recording,
 * answer and prompt processors. Construction builds an in-memory recording configuration for the
 * user, subscribes to config and balance change events, starts the answer stream and creates the
 * status timer. InitServiceAsync then refreshes the balance, loads prompts and applies the stored
 * config, in that order; ApplyConfig looks the saved prompt up in Prompts. While _isLoadingConfig
 * is set, property setters skip writing values back to the stored config. ToggleRecordingAsync
 * starts and stops recording together with the balance updater, and Cleanup unsubscribes and
 * releases everything when the window closes.
 */
using CyroBex.Handlers;
using CyroBex.Interfaces;
using CyroBex.Models;
using CyroBex.Services;
using CyroBex.Utils;
using CyroBex.ViewModels.MainWindow;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using WebSocketClient = CyroBex.WebSocket.WebSocketClient;

namespace CyroBex.ViewModels
{
    public class MainWindowViewModel : ViewModelBase
    {
        private string _greeting = "Добро пожаловать в VelbeDex!";
        private double _windowOpacity = Const.DefaultWindowOpacity;
        private double _chatFontSize = Const.DefaultChatFontSize;
        /// <summary>
        /// ApplyConfig only ever assigns "dark" or "light" here, mapping "default" and unknown
        /// values first; GetEffectiveTheme still resolves "default" in case the public setter
        /// receives it from elsewhere.
        /// </summary>
        private string _selectedTheme = "light"; // Тема: 'dark', 'light'

        /// <summary>
        /// The two values offered for selection, matching the two values ApplyConfig normalizes any
        /// stored theme to.
        /// </summary>
        public ObservableCollection<string> Themes { get; } = new()
        {
            "light",
            "dark"
        };
        /// <summary>
        /// Each stop path in this class resets the label to this same initial text.
        /// </summary>
        private string _recordButtonText = "Начать запись";
        private bool _isRecording = false;
        private bool _isCompactMode = false;
        private bool _isRecordingStatusVisible = false;
        private string _recordingStatusText = "";
        private string _sttModelText = "";
        private string _balanceText = "";
        /// <summary>
        /// Starts with the same brush UpdateBalanceColor picks for a voice balance of 60 seconds or
        /// more.
        /// </summary>
        private Brush _balanceForeground = new SolidColorBrush(Color.Parse("#666666"));
        private string _shotsBalanceText = "";
        /// <summary>
        /// Mirrors _config.AudioSourceType; the AudioSourceType setter writes both, so the two stay
        /// equal after construction.
        /// </summary>
        private AudioSourceType _audioSourceType;
        private string _inputText = "";
        /// <summary>
        /// Null until SetChatService runs; every chat call uses ?., so messages produced before
        /// that are silently dropped.
        /// </summary>
        private IChatService? _chat;
        private bool _userAnnounced;

        /// <summary>
        /// The same prompt service instance is handed to PromptsProcessor in the constructor and
        /// again if LoadPromptsAsync has to recreate the processor.
        /// </summary>
        private readonly PromptService _promptService = new(new WindowsTokenStorage());
        private ObservableCollection<PromptSummary> _prompts = new();
        private PromptSummary? _selectedPrompt;
        /// <summary>
        /// Set while stored config is being applied; the ChatFontSize, SelectedTheme and
        /// SelectedPrompt setters check it and skip saving, so applying a config never writes it
        /// straight back.
        /// </summary>
        private bool _isLoadingConfig = false;
        private readonly StartRecordHandler _startRecordHandler = new();

        /// <summary>
        /// Recording handles are passed into RecordingProcessor.ToggleAsync and replaced by the
        /// ones it returns; the stop paths set both back to null.
        /// </summary>
        private RecordingService? _recordingService;
        private WebSocketClient? _wsClient;
        /// <summary>
        /// Created in the constructor, which is what makes the ! dereferences in the setters and
        /// ApplyConfig hold.
        /// </summary>
        private AppConfiguration? _config;

        // 🔥 ЕДИНСТВЕННЫЕ сервисы, которые управляют WebSocket
        private AnswerStreamProcessor? _answerProcessor;
        /// <summary>
        /// Created in the constructor; LoadPromptsAsync recreates it if it is ever null.
        /// </summary>
        private PromptsProcessor? _promptsProcessor;
        private RecordingProcessor _recordingProcessor = new();

        // Таймер и счётчик для отображения времени записи
        private DispatcherTimer? _recordingStatusTimer;
        /// <summary>
        /// Start time and prefix are read by the timer tick to build the elapsed-time text.
        /// </summary>
        private DateTime _recordingStatusStartTime;
        private string _recordingStatusPrefix = "";
        /// <summary>
        /// Used in ToggleRecordingAsync's failed-balance path, so taking the recording handles and
        /// clearing IsRecording happen as one step.
        /// </summary>
        private readonly object _recordingLock = new();

        /// <summary>
        /// Non-null means this session's balance check passed; created in StartBalanceUpdaterAsync
        /// and cleared in StopBalanceUpdaterAsync and Cleanup.
        /// </summary>
        private BalanceUpdater? _balanceUpdater;

        public string Greeting
        {
            get => _greeting;
            set => SetProperty(ref _greeting, value);
        }

        public double WindowOpacity
        {
            get => _windowOpacity;
            set => SetProperty(ref _windowOpacity, value);
        }

        public double ChatFontSize
        {
            get => _chatFontSize;
            set
            {
                // Values are rounded before comparing, so setting 14.6 when the size is already 15
                // changes nothing, raises no notification and saves nothing.
                var rounded = Math.Round(value);
                if (SetProperty(ref _chatFontSize, rounded))
                {
                    // Only a PanelChatService gets the new size here; SetChatService applies the
                    // current size when the chat is attached later.
                    if (_chat is PanelChatService panelChatService)
                    {
                        panelChatService.UpdateFontSize(rounded);
                    }
                    if (!_isLoadingConfig)
                    {
                        // Fire-and-forget save; SaveChatFontSizeAsync catches and reports its own
                        // errors.
                        _ = SaveChatFontSizeAsync(rounded);
                    }
                }
            }
        }

        public string SelectedTheme
        {
            get => _selectedTheme;
            set
            {
                if (SetProperty(ref _selectedTheme, value))
                {
                    // The record button colour comes from the theme palette, so it has to be
                    // re-read when the theme changes.
                    OnPropertyChanged(nameof(RecordButtonBackground));
                    if (!_isLoadingConfig)
                    {
                        // Besides storing the theme, SaveThemeAsync switches the application's
                        // requested theme variant.
                        _ = SaveThemeAsync(value);
                    }
                }
            }
        }

        public string RecordButtonText
        {
            get => _recordButtonText;
            set => SetProperty(ref _recordButtonText, value);
        }

        public bool IsRecording
        {
            get => _isRecording;
            set
            {
                if (SetProperty(ref _isRecording, value))
                {
                    // The button colour depends on the recording state, so its binding is
                    // refreshed with it.
                    OnPropertyChanged(nameof(RecordButtonBackground));
                }
            }
        }

        /// <summary>
        /// Example: with the "dark" theme while recording, the stop-button colour from the dark
        /// palette is returned.
        /// </summary>
        public string RecordButtonBackground => _isRecording ? GetStopButtonColor() : GetStartButtonColor();

        private string GetStartButtonColor()
        {
            return ThemeSettingsService.GetColors(GetEffectiveTheme()).RecordButtonStartBackground;
        }

        private string GetStopButtonColor()
        {
            return ThemeSettingsService.GetColors(GetEffectiveTheme()).RecordButtonStopBackground;
        }

        /// <summary>
        /// Null becomes "light", "default" follows the application's actual theme variant, and any
        /// other value is only lowercased, so "Dark" yields "dark".
        /// </summary>
        private string GetEffectiveTheme()
        {
            var theme = SelectedTheme?.ToLowerInvariant() ?? "light";
            if (theme == "default")
            {
                return Application.Current?.ActualThemeVariant == ThemeVariant.Dark
                    ? "dark"
                    : "light";
            }
            return theme;
        }

        public bool IsCompactMode
        {
            get => _isCompactMode;
            set
            {
                if (SetProperty(ref _isCompactMode, value))
                {
                    // IsNormalMode is derived from the compact flag and has no field of its own,
                    // so its notification is raised here.
                    OnPropertyChanged(nameof(IsNormalMode));
                }
            }
        }

        public bool IsNormalMode => !_isCompactMode;

        public bool IsRecordingStatusVisible
        {
            get => _isRecordingStatusVisible;
            set => SetProperty(ref _isRecordingStatusVisible, value);
        }

        public string RecordingStatusText
        {
            get => _recordingStatusText;
            set => SetProperty(ref _recordingStatusText, value);
        }

        public string SttModelText
        {
            get => _sttModelText;
            set => SetProperty(ref _sttModelText, value);
        }

        public string BalanceText
        {
            get => _balanceText;
            set => SetProperty(ref _balanceText, value);
        }

        public Brush BalanceForeground
        {
            get => _balanceForeground;
            set => SetProperty(ref _balanceForeground, value);
        }

        public string ShotsBalanceText
        {
            get => _shotsBalanceText;
            set => SetProperty(ref _shotsBalanceText, value);
        }

        public AudioSourceType AudioSourceType
        {
            get => _audioSourceType;
            set
            {
                if (SetProperty(ref _audioSourceType, value))
                {
                    OnPropertyChanged(nameof(AudioSourceIcon));
                    // Keeps the in-memory recording configuration in step; persisting the choice
                    // is done separately in ToggleAudioSourceAsync.
                    _config!.AudioSourceType = value;
                }
            }
        }

        /// <summary>
        /// MICROPHONE gets the first glyph; every other source type gets the second.
        /// </summary>
        public string AudioSourceIcon => _audioSourceType == AudioSourceType.MICROPHONE ? "\uE1D6" : "\uE767";

        public string InputText
        {
            get => _inputText;
            set => SetProperty(ref _inputText, value);
        }

        /// <summary>
        /// Reads the in-memory configuration directly; nothing in this class raises a change
        /// notification for it.
        /// </summary>
        public bool IsInputVisible => _config!.IsInputVisible;

        public ObservableCollection<PromptSummary> Prompts
        {
            get => _prompts;
            set => SetProperty(ref _prompts, value);
        }

        public PromptSummary? SelectedPrompt
        {
            get => _selectedPrompt;
            set
            {
                // Logged on every assignment, including ones that leave the value unchanged.
                Logger.Debug($"[DEBUG AVA] SET SelectedPrompt: id={value?.Id.ToString() ?? "null"}, isLoadingConfig={_isLoadingConfig}");
                // Saves only when the value actually changed and no config is being applied;
                // assigning null stores a null prompt id.
                if (SetProperty(ref _selectedPrompt, value) && !_isLoadingConfig)
                {
                    _ = SaveSelectedPromptAsync(value?.Id);
                }
            }
        }

        public IRelayCommand OnButtonClickCommand { get; }
        public IRelayCommand ToggleRecordingCommand { get; }
        public IRelayCommand LogoutCommand { get; }
        public IRelayCommand OpenProfileCommand { get; }
        public IRelayCommand RefreshPromptsCommand { get; }
        public IRelayCommand GetAnswerCommand { get; }
        public IRelayCommand TakeScreenshotCommand { get; }
        public IRelayCommand ToggleAudioSourceCommand { get; }

        /// <summary>
        /// Recording defaults to the speaker source until ApplyConfig replaces the source and
        /// device names with the user's stored ones.
        /// </summary>
        public MainWindowViewModel(string userId)
        {
            Logger.Info($"Инициализация MainWindowViewModel для userId: {userId}");

            _config = new AppConfiguration
            {
                AudioSourceType = AudioSourceType.SPEAKER,
                WebSocketServerUri = "wss://api.velbedex.ru/stt",
                UserId = userId
            };

            _audioSourceType = _config.AudioSourceType;

            // Static events hold a reference to this instance until Cleanup unsubscribes both
            // handlers.
            ConfigManager.Changed += HandleConfigChanged;

            OnButtonClickCommand = new RelayCommand(() => Greeting = "Кнопка была нажата!");
            // Each command wraps its async method in an async lambda; RelayCommand does not await
            // it, so Execute returns at the method's first await.
            ToggleRecordingCommand = new RelayCommand(async () => await ToggleRecordingAsync());
            LogoutCommand = new RelayCommand(async () => await LogoutAsync());
            OpenProfileCommand = new RelayCommand(async () => await OpenProfileAsync());
            // Runs the full InitServiceAsync sequence (balance, prompts, config), not
            // RefreshPromptsAsync.
            RefreshPromptsCommand = new RelayCommand(async () => await InitServiceAsync());
            GetAnswerCommand = new RelayCommand(async () => await GetAnswerAsync());
            TakeScreenshotCommand = new RelayCommand(async () => await TakeScreenshotAsync());
            ToggleAudioSourceCommand = new RelayCommand(async () => await ToggleAudioSourceAsync());

            // 1. Подписываемся на изменения баланса
            BalanceManager.Changed += HandleBalanceChanged;

            // 2. Инициализируем процессоры с их собственными сервисами
            _answerProcessor = new AnswerStreamProcessor(userId, "wss://api.velbedex.ru/answer");
            // The answer processor calls StopRecordingIfActive when it sees the balance reach
            // zero, which stops recording through ToggleRecordingAsync.
            _answerProcessor.SetOnBalanceZero(StopRecordingIfActive);
            _answerProcessor.Start();

            _promptsProcessor = new PromptsProcessor(_promptService);

            // Timer init
            InitializeRecordingStatusTimer();
        }

        private void HandleBalanceChanged(Balance? b)
        {
            // The event may be raised off the UI thread, so the bound texts are updated through
            // the UI dispatcher helper.
            UiSafe.DoAsync(() => UpdateBalanceText(b));
        }

        // Применяет изменённую конфигурацию без повторного сохранения
        private void HandleConfigChanged(UserConfig config)
        {
            // The flag is reset in finally, so a throwing ApplyConfig cannot leave setters
            // permanently unable to save.
            _isLoadingConfig = true;
            try
            {
                ApplyConfig(config);
            }
            finally
            {
                _isLoadingConfig = false;
            }
        }

        /// <summary>
        /// LoadPromptsAsync and LoadConfigAsync catch their own errors, so only a failing balance
        /// refresh skips the prompt and config steps and lands in the catch below.
        /// </summary>
        public async Task InitServiceAsync()
        {
            try
            {
                Logger.Info("InitServiceAsync: старт инициализации данных главного окна");

                // 1. Баланс через сервис
                var balance = await BalanceManager.RefreshAsync();
                // Posted to the UI thread, so the balance text may appear after the prompt load
                // below has already started.
                UiSafe.DoAsync(() => UpdateBalanceText(balance));

                // 2. Промпты
                await LoadPromptsAsync();

                // 3. Конфигурация
                await LoadConfigAsync();

                Logger.Info("InitServiceAsync: инициализация успешно завершена");
            }
            catch (Exception ex)
            {
                Logger.Error("InitServiceAsync: ошибка инициализации данных главного окна", ex);
                _chat?.AddMessage($"Ошибка инициализации: {ex.Message}", ChatRole.System);
            }
        }

        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, so the bound status text can be set
        /// directly in the handler.
        /// </summary>
        private void InitializeRecordingStatusTimer()
        {
            _recordingStatusTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };

            _recordingStatusTimer.Tick += (s, e) =>
            {
                if (IsRecordingStatusVisible)
                {
                    var elapsed = DateTime.Now - _recordingStatusStartTime;
                    // Only the minutes and seconds components are shown: 75 s gives "prefix
                    // 01:15", and 1 h 1 min 15 s also gives "prefix 01:15".
                    RecordingStatusText = $"{_recordingStatusPrefix} {elapsed:mm\\:ss}";
                }
            };
        }

        /// <summary>
        /// Shows "00:00" at once instead of leaving the text blank until the first tick a second
        /// later.
        /// </summary>
        public void ShowRecordingStatus(string prefix)
        {
            _recordingStatusPrefix = prefix;
            _recordingStatusStartTime = DateTime.Now;
            IsRecordingStatusVisible = true;
            RecordingStatusText = $"{prefix} 00:00";
            _recordingStatusTimer?.Start();
        }

        public void HideRecordingStatus()
        {
            IsRecordingStatusVisible = false;
            _recordingStatusTimer?.Stop();
            RecordingStatusText = "";
        }

        public void ResetRecordingStatusTimer()
        {
            // Only moves the start point; the displayed text catches up at the next tick.
            _recordingStatusStartTime = DateTime.Now;
        }

        /// <summary>
        /// Проверяет, находится ли режим распознавания в режиме MULTI_LANG_BY_PERIOD
        /// </summary>
        public bool IsMultiLangByPeriodMode()
        {
            // Any missing config or STT section yields false; both the model and its mode must
            // match exactly.
            var config = ConfigManager.Current;
            return config?.Stt?.SttModel == "MULTI_LANG" && 
                   config?.Stt?.MultiLangModelMode == "BY_PERIOD";
        }

        /// <summary>
        /// Останавливает запись, если она активна (для вызова из колбэков)
        /// </summary>
        public async void StopRecordingIfActive()
        {
            // Declared async void so it can be passed as a plain callback; when recording,
            // ToggleRecordingAsync takes the stop branch.
            if (IsRecording)
            {
                await ToggleRecordingAsync();
            }
        }

        private async Task LoadPromptsAsync()
        {
            try
            {
                // 🔥 ЕДИНСТВЕННОЕ место - напрямую из PromptsProcessor
                if (_promptsProcessor == null)
                {
                    _promptsProcessor = new PromptsProcessor(_promptService);
                }
                // The processor fetches the prompts; this method then copies them into the bound
                // collection.
                await _promptsProcessor.LoadPromptsAsync();

                // ✅ Сначала получаем данные в фоне, потом обновляем UI
                var newPrompts = _promptsProcessor.Prompts.ToList(); // Создаём копию

                UiSafe.DoAsync(() =>
                {
                    // The existing bound collection is cleared and refilled rather than replaced,
                    // so bindings keep the same instance.
                    Prompts.Clear();
                    foreach (var p in newPrompts)
                    {
                        Prompts.Add(p);
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка загрузки промптов", ex);
                _chat?.AddMessage($"Ошибка загрузки промптов: {ex.Message}", ChatRole.System);
            }
        }

        /// <summary>
        /// Только обновляет список промптов с сервера, без изменения остальных реактивов и состояний окна (без потери фокуса и пр.)
        /// </summary>
        public async Task RefreshPromptsAsync()
        {
            // The previous flag value is restored rather than false, so calling this during a
            // config load leaves that load's guard in place.
            bool wasLoadingConfig = _isLoadingConfig;
            _isLoadingConfig = true;

            // Сохраняем выбранный промпт
            var currentId = SelectedPrompt?.Id;
            // Example: with prompt id 7 selected and still returned by the server, the new object
            // with id 7 is selected again without saving; if id 7 is gone, the selection becomes
            // null.
            await LoadPromptsAsync();
            // Поиск и выставление выбранного промпта
            SelectedPrompt = currentId.HasValue
                              ? Prompts.FirstOrDefault(p => p.Id == currentId.Value)
                              : null;

            _isLoadingConfig = wasLoadingConfig;
        }

        private async Task LoadConfigAsync()
        {
            try
            {
                // Set inside try so the finally below always clears it, even when applying the
                // config throws.
                _isLoadingConfig = true;

                // ✅ Сначала пробуем использовать кешированную конфигурацию
                var config = ConfigManager.Current;
                if (config == null)
                {
                    Logger.Warning("ConfigManager.Current вернул null, используем дефолтный конфиг");
                    // With this fallback ApplyConfig selects the speaker source, the light theme,
                    // the default font size and no prompt.
                    config = new UserConfig { MessageHistorySize = 5 };
                }

                // Применяем конфигурацию
                ApplyConfig(config);
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка загрузки конфигурации", ex);
                _chat?.AddMessage($"Ошибка загрузки конфигурации: {ex.Message}", ChatRole.System);
            }
            finally
            {
                _isLoadingConfig = false;
            }
        }

        /// <summary>
        /// Configuration is applied in two UI-thread blocks: audio source, devices, theme and font
        /// size first, then the selected prompt.
        /// </summary>
        private void ApplyConfig(UserConfig? config)
        {
            // Captured before the UI blocks so the prompt block works from the same config
            // snapshot.
            var selectedId = config?.SelectedPromptId;
            UpdateSttModelText(config);
            
            // Весь UI-блок выполняется в UI-потоке
            UiSafe.Do(() =>
            {
                // Источник звука
                bool audioSourceChanged = false;
                // A null or empty source, or one that fails Enum.TryParse, falls back to SPEAKER;
                // parsing is case-sensitive, so "MICROPHONE" parses but "microphone" does not.
                if (config != null && !string.IsNullOrEmpty(config.AudioSourceType))
                {
                    if (Enum.TryParse<AudioSourceType>(config.AudioSourceType, out var sourceType))
                    {
                        // Assignments happen only when either copy differs, so reapplying an
                        // unchanged config leaves audioSourceChanged false and devices untouched.
                        if (_audioSourceType != sourceType || _config!.AudioSourceType != sourceType)
                        {
                            AudioSourceType = sourceType;
                            _config!.AudioSourceType = sourceType;
                            audioSourceChanged = true;
                            Logger.Info($"Восстановлен источник звука: {sourceType}");
                        }
                    }
                    else
                    {
                        Logger.Warning($"Не удалось распарсить источник звука: {config.AudioSourceType}, используется значение по умолчанию");
                        if (_audioSourceType != AudioSourceType.SPEAKER || _config!.AudioSourceType != AudioSourceType.SPEAKER)
                        {
                            AudioSourceType = AudioSourceType.SPEAKER;
                            _config!.AudioSourceType = AudioSourceType.SPEAKER;
                            audioSourceChanged = true;
                        }
                    }
                }
                else
                {
                    if (_audioSourceType != AudioSourceType.SPEAKER || _config!.AudioSourceType != AudioSourceType.SPEAKER)
                    {
                        AudioSourceType = AudioSourceType.SPEAKER;
                        _config!.AudioSourceType = AudioSourceType.SPEAKER;
                        audioSourceChanged = true;
                    }
                }
                
                // Устройства
                bool deviceChanged = false;
                if (config != null)
                {
                    // A missing device name is stored as "", which the log messages below treat as
                    // the default device.
                    var currentSpeakerDevice = config.SpeakerDeviceName ?? "";
                    var currentMicDevice = config.MicrophoneDeviceName ?? "";
                    
                    if (_config!.SpeakerSource != currentSpeakerDevice)
                    {
                        _config.SpeakerSource = currentSpeakerDevice;
                        deviceChanged = true;
                        if (!string.IsNullOrEmpty(currentSpeakerDevice))
                        {
                            Logger.Info($"Восстановлено устройство вывода: {currentSpeakerDevice}");
                        }
                        else
                        {
                            Logger.Info($"Используется устройство вывода по умолчанию");
                        }
                    }
                    
                    if (_config.MicrophoneSource != currentMicDevice)
                    {
                        _config.MicrophoneSource = currentMicDevice;
                        deviceChanged = true;
                        if (!string.IsNullOrEmpty(currentMicDevice))
                        {
                            Logger.Info($"Восстановлено устройство захвата: {currentMicDevice}");
                        }
                        else
                        {
                            Logger.Info($"Используется устройство захвата по умолчанию");
                        }
                    }
                    
                    // Devices are re-initialized only when the source or a device name actually
                    // changed; with a null config this block is skipped, even if the source was
                    // just reset to SPEAKER.
                    if (audioSourceChanged || deviceChanged)
                    {
                        AudioDeviceInitializer.InitializeDefaultDevices(_config);
                    }
                }
                
                // Тема
                var theme = config?.Theme?.ToLowerInvariant() ?? "light";
                if (theme == "default")
                {
                    theme = Application.Current?.ActualThemeVariant == ThemeVariant.Dark
                        ? "dark"
                        : "light";
                }
                if (theme != "dark" && theme != "light")
                    theme = "light";
                SelectedTheme = theme;
                Logger.Info($"Восстановлена тема: {theme}");

                // Размер шрифта чата
                var fontSize = config?.ChatFontSize ?? Const.DefaultChatFontSize;
                // The setter rounds the value and updates a panel chat; saving is skipped while
                // the loading flag is set.
                ChatFontSize = fontSize;
                Logger.Info($"Восстановлен размер шрифта чата: {fontSize}");
            });
            
            // Промпт
            UiSafe.Do(() =>
            {
                // A saved id missing from the current list clears the selection; no saved id
                // clears any existing one.
                if (selectedId.HasValue)
                {
                    var savedPrompt = Prompts.FirstOrDefault(p => p.Id == selectedId.Value);
                    if (savedPrompt != null)
                    {
                        SelectedPrompt = savedPrompt;
                        Logger.Info($"Восстановлен выбранный промпт: {savedPrompt.Title} (id={savedPrompt.Id})");
                    }
                    else
                    {
                        Logger.Warning($"Промпт с id={selectedId.Value} не найден в списке, сбрасываем выбор");
                        SelectedPrompt = null;
                    }
                }
                else
                {
                    if (SelectedPrompt != null)
                    {
                        SelectedPrompt = null;
                        Logger.Info($"Выбранный промпт сброшен (selectedId == null)");
                    }
                }
            });
        }

        /// <summary>
        /// Only "RU" and "MULTI_LANG" have labels; a null or any other model shows the not-selected
        /// text.
        /// </summary>
        private void UpdateSttModelText(UserConfig? config)
        {
            var sttModel = config?.Stt?.SttModel;
            SttModelText = sttModel switch
            {
                "RU" => "Русскоязык",
                "MULTI_LANG" => "Мультиязык",
                _ => "Не выбрана"
            };
        }

        /// <summary>
        /// Обновляет отображение баланса голоса и снимков.
        /// </summary>
        private void UpdateBalanceText(Balance? balance)
        {
            // With no balance both texts are blanked and the colour is left as it was.
            if (balance == null)
            {
                BalanceText = "";
                ShotsBalanceText = "";
                return;
            }

            // Voice balance is in seconds and shown as hours:minutes with seconds dropped: 3725 s
            // gives 1 hour and 2 minutes, so "01:02".
            var balanceVoice = balance.VoiceBalance ?? 0;
            var hours = balanceVoice / 3600;
            var minutes = (balanceVoice % 3600) / 60;
            BalanceText = $"{hours:D2}:{minutes:D2}";
            // The colour is chosen from the raw seconds, not from the rounded-down minutes shown.
            UpdateBalanceColor((int)balanceVoice);

            var shots = balance.Shots ?? 0;
            ShotsBalanceText = $"Снимков: {shots}";
        }

        /// <summary>
        /// Given to BalanceUpdater, which supplies its own preformatted text.
        /// </summary>
        private void UpdateBalanceTextDirect(string text)
        {
            BalanceText = text;
        }

        /// <summary>
        /// The threshold is strict: 59 seconds, zero or negative get the alert brush, while exactly
        /// 60 gets the default one.
        /// </summary>
        private void UpdateBalanceColor(int voiceBalanceSeconds)
        {
            if (voiceBalanceSeconds < 60)
            {
                BalanceForeground = new SolidColorBrush(Color.Parse("#EF4444"));
            }
            else
            {
                BalanceForeground = new SolidColorBrush(Color.Parse("#666666"));
            }
        }

        /// <summary>
        /// True once the session's balance check has passed and its updater runs.
        /// </summary>
        public bool IsBalanceChecked => _balanceUpdater != null;

        /// <summary>
        /// When an updater is already running it returns true without checking again; otherwise a
        /// null balance, a voice balance of zero or less, or a failing refresh returns false after
        /// a chat error.
        /// </summary>
        private async Task<bool> StartBalanceUpdaterAsync()
        {
            if (_balanceUpdater != null)
            {
                return true;
            }

            try
            {
                var balance = await BalanceManager.RefreshAsync();
                var currentBalance = balance?.VoiceBalance ?? 0;
                if (currentBalance <= 0)
                {
                    _chat?.AddErrorMessage("Баланс равен 0");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка проверки баланса при старте сессии", ex);
                _chat?.AddErrorMessage("Ошибка проверки баланса");
                return false;
            }

            // The updater receives the text setter, a refresh function, the zero-balance handler
            // and the colour updater, so it can refresh, display and react on its own.
            _balanceUpdater = new BalanceUpdater(
                UpdateBalanceTextDirect,
                async () => await BalanceManager.RefreshAsync(),
                OnBalanceZero,
                UpdateBalanceColor
            );
            await _balanceUpdater.StartAsync();
            Logger.Info("BalanceUpdater запущен");
            return true;
        }

        /// <summary>
        /// Called by the updater at zero balance; it only acts while recording, so toggling here
        /// always stops.
        /// </summary>
        private async void OnBalanceZero()
        {
            if (IsRecording)
            {
                await ToggleRecordingAsync();
            }
        }

        /// <summary>
        /// Stop is awaited before Dispose; clearing the field afterwards makes IsBalanceChecked
        /// false and lets the next start check the balance again.
        /// </summary>
        private async Task StopBalanceUpdaterAsync()
        {
            if (_balanceUpdater != null)
            {
                await _balanceUpdater.StopAsync();
                _balanceUpdater.Dispose();
                _balanceUpdater = null;
                Logger.Info("BalanceUpdater остановлен");
            }
        }

        /// <summary>
        /// Each save method takes the cached config, changes one field and pushes the whole object
        /// back; errors go to the log and the chat.
        /// </summary>
        private async Task SaveSelectedPromptAsync(long? promptId)
        {
            try
            {
                var config = ConfigManager.GetCached();
                config.SelectedPromptId = promptId;
                await ConfigManager.UpdateConfigAsync(config);
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка сохранения конфигурации", ex);
                _chat?.AddMessage($"Ошибка сохранения конфигурации: {ex.Message}", ChatRole.System);
            }
        }

        private async Task SaveChatFontSizeAsync(double fontSize)
        {
            try
            {
                var config = ConfigManager.GetCached();
                config.ChatFontSize = fontSize;
                await ConfigManager.UpdateConfigAsync(config);
                Logger.Info($"Размер шрифта чата сохранен: {fontSize}");
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка сохранения размера шрифта чата", ex);
                _chat?.AddMessage($"Ошибка сохранения размера шрифта: {ex.Message}", ChatRole.System);
            }
        }

        /// <summary>
        /// The theme variant is switched only after the update call returns; "dark" maps to Dark
        /// and every other value to Light.
        /// </summary>
        private async Task SaveThemeAsync(string theme)
        {
            try
            {
                var config = ConfigManager.GetCached();
                config.Theme = theme;
                await ConfigManager.UpdateConfigAsync(config);
                Logger.Info($"Тема сохранена: {theme}");

                // Применить глобально
                if (Application.Current != null)
                {
                    UiSafe.Do(() =>
                    {
                        Application.Current.RequestedThemeVariant = theme switch
                        {
                            "dark" => ThemeVariant.Dark,
                            "light" => ThemeVariant.Light,
                            _ => ThemeVariant.Light
                        };
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка сохранения темы", ex);
                _chat?.AddMessage($"Ошибка сохранения темы: {ex.Message}", ChatRole.System);
            }
        }

        /// <summary>
        /// Hands the chat to the answer processor and pushes the current font size, which may have
        /// been set before any chat was attached.
        /// </summary>
        public void SetChatService(IChatService chatService)
        {
            Logger.Debug($"Установка сервиса чата");
            _chat = chatService;

            // 🔥 ЕДИНСТВЕННАЯ установка сервиса чата в процессоры
            if (_answerProcessor != null)
            {
                _answerProcessor.SetChat(_chat);
            }

            // Применяем размер шрифта после установки чата (на случай если ChatFontSize был установлен раньше)
            if (_chat is CyroBex.Services.PanelChatService panelChatService)
            {
                panelChatService.UpdateFontSize(_chatFontSize);
            }
        }


        /// <summary>
        /// The processor receives the current state and existing handles and decides itself whether
        /// this call starts or stops recording.
        /// </summary>
        private async Task ToggleRecordingAsync()
        {
            var result = await _recordingProcessor.ToggleAsync(
                IsRecording, _config!, _chat,
                _recordingService, _wsClient, this);

            if (!result.success)
            {
                // On failure the UI returns to the stopped state, and any error text is shown in
                // the chat.
                IsRecording = false;
                RecordButtonText = "Начать запись";
                HideRecordingStatus();
                if (!string.IsNullOrWhiteSpace(result.errorMessage))
                {
                    _chat?.AddMessage(result.errorMessage, ChatRole.System);
                }
                return;
            }

            // On success the returned handles replace the stored ones; after a stop they are
            // expected to be null.
            _recordingService = result.recordingService;
            _wsClient = result.wsClient;
            IsRecording = result.isRecording;
            RecordButtonText = result.buttonText;
            OnPropertyChanged(nameof(RecordButtonBackground));

            // Запускаем таймер только после успешного старта записи
            if (IsRecording && IsMultiLangByPeriodMode())
            {
                ShowRecordingStatus("Записываем аудио...");
            }
            else if (!IsRecording)
            {
                HideRecordingStatus();
            }

            // The balance check runs only after recording has started; if it fails, the
            // just-started recording is torn down below.
            if (IsRecording)
            {
                // Пробуем стартовать BalanceUpdater и проверить баланс
                if (!await StartBalanceUpdaterAsync())
                {
                    // Баланса нет - отменяем всё
                    RecordingService? rec = null;
                    WebSocketClient? ws = null;
                    bool shouldStop = false;
                    // Handles are taken and cleared under the lock; if IsRecording is already
                    // false, another path (such as the zero-balance callback) stopped recording,
                    // and this path returns without stopping twice.
                    lock (_recordingLock)
                    {
                        if (IsRecording)
                        {
                            rec = _recordingService;
                            ws = _wsClient;
                            (_recordingService, _wsClient) = (null, null);
                            IsRecording = false;
                            shouldStop = true;
                        }
                    }

                    if (!shouldStop)
                    {
                        return;
                    }

                    // Stopping happens outside the lock because C# does not allow await inside a
                    // lock block.
                    await _recordingProcessor.StopAsync(rec, _chat, ws);
                    RecordButtonText = "Начать запись";
                    HideRecordingStatus();
                    OnPropertyChanged(nameof(RecordButtonBackground));
                    return;
                }
            }
            else
            {
                await StopBalanceUpdaterAsync();
            }
        }

        private async Task LogoutAsync()
        {
            try
            {
                // 1. Если запись идет — выключаем
                if (IsRecording)
                {
                    // Recording is stopped directly through the processor and the handles cleared,
                    // without going through ToggleRecordingAsync.
                    await _recordingProcessor.StopAsync(_recordingService, _chat, _wsClient);
                    _recordingService = null;
                    _wsClient = null;
                    IsRecording = false;
                    RecordButtonText = "Начать запись";
                    HideRecordingStatus();
                }

                _answerProcessor?.Stop();

                // Created before the window switch: the login view model uses it for the next
                // sign-in, and the API logout below uses it too.
                CyroBex.Services.AuthService auth = new CyroBex.Services.AuthService(new CyroBex.Services.WindowsTokenStorage());

                // 2. Переключаем окна: the main window closes, and saves its size and position,
                // while the user is still signed in
                if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
                {
                    var loginWindow = new CyroBex.Views.LoginWindow();
                    // After the next login, the user's config is loaded and a fresh view model is
                    // built for the new user. The window takes no focus when activated unless
                    // PreventFocus is explicitly false.
                    var loginViewModel = new LoginWindowViewModel(auth, async (userId) =>
                    {
                        // Config is initialized before the new view model and window are built, so
                        // PreventFocus is read from the newly loaded config.
                        await CyroBex.Services.ConfigManager.InitializeAsync();
                        var mainWindow = new CyroBex.Views.MainWindow
                        {
                            DataContext = new MainWindowViewModel(userId),
                            ShowActivated = !(CyroBex.Services.ConfigManager.Current?.PreventFocus ?? true)
                        };
                        // Применяем защиту от скриншотов и записи экрана к главному окну и комбобоксам
                        CyroBex.Utils.WindowCaptureProtectionHelper.ApplyProtectionForWindowAndComboboxes(mainWindow);
                        desktop.MainWindow = mainWindow;
                        mainWindow.Show();
                        // Restores shutdown on main-window close once the new main window is in
                        // place, then closes the login window.
                        desktop.ShutdownMode = Avalonia.Controls.ShutdownMode.OnMainWindowClose;
                        loginWindow.Close();
                    });

                    loginViewModel.SetWindow(loginWindow);

                    loginWindow.DataContext = loginViewModel;

                    // Shutdown mode switches to last-window-close before the old main window
                    // closes, so closing it while the login window is shown does not shut the
                    // application down.
                    var oldWindow = desktop.MainWindow;
                    desktop.MainWindow = loginWindow;
                    loginWindow.Show();
                    desktop.ShutdownMode = Avalonia.Controls.ShutdownMode.OnLastWindowClose;

                    // Only a window of the main window type is closed here.
                    if (oldWindow is CyroBex.Views.MainWindow)
                    {
                        oldWindow.Close();
                    }
                }

                // 3. Выход из API
                await auth.LogoutAsync();
                _chat?.AddMessage("Вы вышли из системы", ChatRole.System);
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка выхода из системы", ex);
                _chat?.AddMessage($"Ошибка выхода: {ex.Message}", ChatRole.System);
            }
        }

        private async Task OpenProfileAsync()
        {
            try
            {
                // Если есть сохранённый токен, используем эндпоинт логина по токену,
                // чтобы браузер авторизовался и сразу перешёл в /account.
                var authService = new CyroBex.Services.AuthService(new CyroBex.Services.WindowsTokenStorage());
                // The stored token is read without any network call; a missing or blank token
                // falls back to the plain login page.
                var tokenInfo = authService.GetStoredToken();

                string url;
                if (tokenInfo != null && !string.IsNullOrWhiteSpace(tokenInfo.Token))
                {
                    // The token is escaped because it travels as a query parameter.
                    var encodedToken = Uri.EscapeDataString(tokenInfo.Token);
                    url = $"https://velbedex.ru/token-login?t={encodedToken}&redirect=%2Faccount";
                }
                else
                {
                    url = "https://velbedex.ru/login";
                }

                // Only the part before '?' is logged, so the token in the query string does not
                // reach the log.
                Logger.Info($"Открытие личного кабинета: {url.Split('?')[0]}");
                // With UseShellExecute the URL is opened by the system's default handler; it runs
                // on the thread pool so the UI thread does not wait for the launch.
                await Task.Run(() => Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }));
            }
            catch (Exception ex)
            {
                Logger.Error("Не удалось открыть личный кабинет", ex);
                _chat?.AddMessage($"Ошибка открытия личного кабинета: {ex.Message}", ChatRole.System);
            }
        }

        private async Task GetAnswerAsync()
        {
            try
            {
                Logger.Info("Получение ответа");
                // Requests are refused while the answer stream is not connected, with a notice in
                // the chat instead.
                if (_answerProcessor == null || !_answerProcessor.IsConnected)
                {
                    _chat?.AddMessage("AnswerWebSocket не подключен, попробуйте позже", ChatRole.System);
                    return;
                }
                
                // Typed text is added to the chat before the history is read, so it is part of
                // what is sent; with an empty input the existing history is still sent.
                if (!string.IsNullOrWhiteSpace(InputText))
                {
                    var userText = InputText.Trim();
                    _chat?.AddMessage(userText, ChatRole.User); // Показываем сообщение в чате UI
                    InputText = ""; // Очищаем поле ввода
                }
                
                // Without a chat an empty history is sent.
                var history = _chat?.GetHistory(onlyActive: true) ?? [];
                 await _answerProcessor.SendGetAnswerAsync(history); // Комбинированный текст уходит на сервер
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка получения ответа", ex);
                _chat?.AddMessage($"Ошибка получения ответа: {ex.Message}", ChatRole.System);
            }
        }

        private async Task TakeScreenshotAsync()
        {
            try
            {
                Logger.Info("Создание снимка экрана");

                if (_answerProcessor == null || !_answerProcessor.IsConnected)
                {
                    _chat?.AddMessage("AnswerWebSocket не подключен, попробуйте позже", ChatRole.System);
                    return;
                }

                // Freshly refreshed shot balance is checked before capturing; a null balance
                // counts as zero shots.
                var balanceInfo = await BalanceManager.RefreshAsync();
                var isShotsBalanceEmpty = (balanceInfo?.Shots ?? 0) <= 0;
                if (isShotsBalanceEmpty)
                {
                    _chat?.AddMessage("Баланс снимков равен 0", ChatRole.System);
                    Logger.Warning("Попытка выполнить снимок при нулевом балансе");
                    return;
                }
                
                // Захватываем скриншот основного монитора
                var screenshotBytes = await Task.Run(() => ScreenshotService.CaptureScreenshot(0));
                Logger.Info($"Снимок экрана захвачен, размер: {screenshotBytes.Length} байт");
                
                var history = _chat?.GetHistory(onlyActive: true) ?? [];
                await _answerProcessor.SendGetAnswerByScreenshotAsync(history, screenshotBytes);
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка создания снимка экрана", ex);
                _chat?.AddMessage($"Ошибка создания снимка экрана: {ex.Message}", ChatRole.System);
            }
        }

        private async Task ToggleAudioSourceAsync()
        {
            try
            {
                Logger.Info($"Переключение источника звука с {_audioSourceType} на {(_audioSourceType == CyroBex.Models.AudioSourceType.MICROPHONE ? CyroBex.Models.AudioSourceType.SPEAKER : CyroBex.Models.AudioSourceType.MICROPHONE)}");

                // Переключаем источник звука
                AudioSourceType = _audioSourceType == CyroBex.Models.AudioSourceType.MICROPHONE
                    ? CyroBex.Models.AudioSourceType.SPEAKER
                    : CyroBex.Models.AudioSourceType.MICROPHONE;

                // Сохраняем в конфигурацию
                var config = ConfigManager.GetCached();
                // Stored as the enum name, which is the form ApplyConfig parses back with
                // Enum.TryParse.
                config.AudioSourceType = _audioSourceType.ToString();
                await ConfigManager.UpdateConfigAsync(config);

                // Если запись активна, обновляем конфигурацию записи
                if (IsRecording && _recordingService != null)
                {
                    Logger.Info("Останавливаем запись для переключения источника звука");
                    await _recordingProcessor.StopAsync(_recordingService, _chat, _wsClient);
                    _recordingService = null;
                    _wsClient = null;
                    IsRecording = false;
                    RecordButtonText = "Начать запись";
                    HideRecordingStatus();
                    await StopBalanceUpdaterAsync();
                    _chat?.AddMessage($"Источник звука переключен на {(_audioSourceType == CyroBex.Models.AudioSourceType.MICROPHONE ? "микрофон" : "динамики")}. Запись остановлена. Нажмите 'Начать запись' для продолжения.", ChatRole.System);
                }
                else
                {
                    _chat?.AddMessage($"Источник звука переключен на {(_audioSourceType == CyroBex.Models.AudioSourceType.MICROPHONE ? "микрофон" : "динамики")}", ChatRole.System);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка переключения источника звука", ex);
                _chat?.AddMessage($"Ошибка переключения источника звука: {ex.Message}", ChatRole.System);
            }
        }

        /// <summary>
        /// Освобождает все ресурсы ViewModel при закрытии окна.
        /// Вызывается из MainWindow.OnClosed() для предотвращения memory leaks.
        /// </summary>
        public void Cleanup()
        {
            Logger.Info("MainWindowViewModel: Cleanup - освобождение ресурсов");
            
            try
            {
                // Unsubscribing first keeps config and balance events from reaching this instance
                // while it is torn down.
                ConfigManager.Changed -= HandleConfigChanged;
                BalanceManager.Changed -= HandleBalanceChanged;

                // Останавливаем таймер записи статуса
                _recordingStatusTimer?.Stop();
                
                // Останавливаем запись If IsRecording
                if (IsRecording && _recordingService != null)
                {
                    Logger.Debug("Cleanup: остановка записи");
                    // This branch also sets _wsClient to null, so the close block below only runs
                    // when a client exists without an active recording.
                    _recordingService.StopRecordingAsync().GetAwaiter().GetResult();
                    _recordingService.Dispose();
                    _recordingService = null;
                    _wsClient = null;
                    IsRecording = false;
                }
                
                // Закрываем WebSocket для записи
                if (_wsClient != null)
                {
                    Logger.Debug("Cleanup: закрытие WebSocket клиента записи");
                    _wsClient.CloseAsync().GetAwaiter().GetResult();
                    _wsClient.Dispose();
                    _wsClient = null;
                }
                
                // Останавливаем balance updater
                if (_balanceUpdater != null)
                {
                    Logger.Debug("Cleanup: остановка BalanceUpdater");
                    // Stopped off the UI thread: its last balance refresh resumes on the thread it
                    // started on, and this one is blocked waiting for it.
                    Task.Run(_balanceUpdater.StopAsync).GetAwaiter().GetResult();
                    _balanceUpdater.Dispose();
                    _balanceUpdater = null;
                }
                
                // Останавливаем AnswerWebSocket
                if (_answerProcessor != null)
                {
                    Logger.Debug("Cleanup: остановка AnswerWebSocket");
                    // The answer stream is stopped last and the field cleared, so GetAnswerAsync
                    // and TakeScreenshotAsync report it as not connected afterwards.
                    _answerProcessor.Stop();
                    _answerProcessor = null;
                }
                
                Logger.Info("MainWindowViewModel: Cleanup завершён");
            }
            catch (Exception ex)
            {
                // An exception ends the remaining steps; it is only logged, since the window is
                // already closing.
                Logger.Error("Ошибка при очистке ресурсов MainWindowViewModel", ex);
            }
        }
    }
}
