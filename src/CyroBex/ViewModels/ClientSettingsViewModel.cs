/*
 * Backs the client settings screen: it loads the current user configuration into observable
 * properties, lists active audio devices and server-side prompts, and writes changes back to the
 * configuration. The constructor wires the commands and starts InitializeAsync without awaiting
 * it. While that runs, _isInitializing keeps the generated change handlers from saving or touching
 * the window. After it finishes, most property changes call SaveConfigAsync at once. The taskbar,
 * topmost and focus settings are also pushed to the open MainWindow. Prompt editing uses a shared
 * title/content pair, and IsPromptEditing decides whether saving updates an existing prompt or
 * creates a new one.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CyroBex.Models;
using CyroBex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.CoreAudioApi;
using System.Collections.Generic;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls;
using CyroBex.Views;
using CyroBex.Utils;

namespace CyroBex.ViewModels;

/// <summary>
/// ViewModel для настроек клиента
/// </summary>
public partial class ClientSettingsViewModel : ObservableObject
{
    /// <summary>
    /// Применяет ShowInTaskbar к главному окну
    /// </summary>
    private void ApplyShowInTaskbarToMainWindow(bool showInTaskbar)
    {
        // The three Apply methods share one lookup: the first MainWindow among the desktop
        // lifetime's windows. If the app is not using a classic desktop lifetime, or no MainWindow
        // is open, the call does nothing. Any exception is logged and swallowed, so a failed
        // window update never stops the config save that follows in the change handler.
        try
        {
            var lifetime = global::Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            if (lifetime != null)
            {
                var mainWindow = lifetime.Windows.OfType<Views.MainWindow>().FirstOrDefault();
                if (mainWindow != null)
                {
                    mainWindow.ShowInTaskbar = showInTaskbar;
                    Logger.Debug($"ClientSettingsViewModel: ShowInTaskbar применён к MainWindow: {showInTaskbar}");
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"Ошибка применения ShowInTaskbar к MainWindow", ex);
        }
    }

    /// <summary>
    /// Применяет AlwaysOnTop к главному окну
    /// </summary>
    private void ApplyAlwaysOnTopToMainWindow(bool alwaysOnTop)
    {
        try
        {
            var lifetime = global::Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            if (lifetime != null)
            {
                var mainWindow = lifetime.Windows.OfType<Views.MainWindow>().FirstOrDefault();
                if (mainWindow != null)
                {
                    mainWindow.Topmost = alwaysOnTop;
                    Logger.Debug($"ClientSettingsViewModel: AlwaysOnTop применён к MainWindow: {alwaysOnTop}");
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"Ошибка применения AlwaysOnTop к MainWindow", ex);
        }
    }

    /// <summary>
    /// Применяет PreventFocus к главному окну
    /// </summary>
    private void ApplyPreventFocusToMainWindow(bool preventFocus)
    {
        try
        {
            var lifetime = global::Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            if (lifetime != null)
            {
                var mainWindow = lifetime.Windows.OfType<Views.MainWindow>().FirstOrDefault();
                if (mainWindow != null)
                {
                    // Turning focus prevention on sets the no-activate flag through the helper and
                    // also stops the window from taking focus when it is shown. Turning it off
                    // reverses both, so the two must be changed together.
                    if (preventFocus)
                    {
                        WindowCaptureProtectionHelper.TrySetNoActivate(mainWindow);
                        mainWindow.ShowActivated = false;
                    }
                    else
                    {
                        WindowCaptureProtectionHelper.TryRemoveNoActivate(mainWindow);
                        mainWindow.ShowActivated = true;
                    }
                    Logger.Debug($"ClientSettingsViewModel: PreventFocus применён к MainWindow: {preventFocus}");
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"Ошибка применения PreventFocus к MainWindow", ex);
        }
    }
    /// <summary>
    /// Глобальный флаг для отслеживания состояния инициализации.
    /// </summary>
    private bool _isInitializing = false;

    /// <summary>
    /// Every [ObservableProperty] field generates a public property. Assigning a different value to
    /// that property calls the matching partial On…Changed handler further down.
    /// </summary>
    [ObservableProperty]
    private int _messageHistorySize = 5;

    [ObservableProperty]
    private string _audioSourceType = "SPEAKER";

    /// <summary>
    /// These two strings are the only values the picker offers. InitializeAsync falls back to
    /// "SPEAKER" when the config has no source type.
    /// </summary>
    public ObservableCollection<string> AudioSourceTypes { get; } = new() { "SPEAKER", "MICROPHONE" };

    [ObservableProperty]
    private bool _showInTaskbar = true;

    [ObservableProperty]
    private bool _alwaysOnTop = true;

    [ObservableProperty]
    private bool _preventFocus = true;

    /// <summary>
    /// The defaults here are also the fallbacks InitializeAsync uses when the config has no Stt
    /// section: model "MULTI_LANG_STREAM", empty mode, 10-second period.
    /// </summary>
    [ObservableProperty]
    private string _sttModel = "MULTI_LANG_STREAM";

    public ObservableCollection<string> SttModels { get; } = new() { "MULTI_LANG_STREAM", "RU" };

    [ObservableProperty]
    private string _multiLangModelMode = string.Empty;

    /// <summary>
    /// The empty string stands for "no mode selected". SaveConfigAsync stores it as null rather
    /// than as "".
    /// </summary>
    public ObservableCollection<string> MultiLangModelModes { get; } = new() { "", "BY_SILENCE", "BY_PERIOD" };

    /// <summary>
    /// No change handler for MultiLangModelMode or MultiLangModelPeriodSec appears in this class.
    /// Their values reach the config only when another change, or SaveCommand, calls
    /// SaveConfigAsync.
    /// </summary>
    [ObservableProperty]
    private int _multiLangModelPeriodSec = 10;

    [ObservableProperty]
    private string _speakerDeviceName = string.Empty;

    [ObservableProperty]
    private string _microphoneDeviceName = string.Empty;

    public ObservableCollection<string> SpeakerDevices { get; } = new();
    public ObservableCollection<string> MicrophoneDevices { get; } = new();

    /// <summary>
    /// Prompts are loaded, created, updated and deleted through this single service instance.
    /// </summary>
    private readonly PromptService _promptService = new(new WindowsTokenStorage());

    [ObservableProperty]
    private ObservableCollection<Prompt> _prompts = new();

    [ObservableProperty]
    private Prompt? _selectedPrompt;

    [ObservableProperty]
    private bool _isPromptEditing = false;

    [ObservableProperty]
    private bool _isPromptCreating = false;

    /// <summary>
    /// These two are computed and have no backing field, so nothing raises their change events
    /// automatically. Every method that changes SelectedPrompt or IsPromptCreating raises them by
    /// hand. IsPromptCreating is true both when creating and when editing, so the read-only view
    /// hides whenever the edit form is open.
    /// </summary>
    public bool IsPromptAreaVisible => SelectedPrompt != null || IsPromptCreating;

    public bool IsPromptReadOnlyVisible => SelectedPrompt != null && !IsPromptCreating;

    /// <summary>
    /// This holds the prompt being edited, separate from SelectedPrompt. SavePromptAsync uses it to
    /// find the list slot to replace.
    /// </summary>
    [ObservableProperty]
    private Prompt? _selectedPromptForEdit;

    [ObservableProperty] private string _promptTitle = string.Empty;
    [ObservableProperty] private string _promptContent = string.Empty;
    /// <summary>
    /// IsLoading is one flag shared by every loading operation, and each one clears it in its
    /// finally block. During initialization it therefore goes false after devices load and true
    /// again for prompts.
    /// </summary>
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;

    /// <summary>
    /// Команда сохранения конфигурации
    /// </summary>
    public IRelayCommand SaveCommand { get; }

    /// <summary>
    /// Команда обновления списка аудиоустройств
    /// </summary>
    public IRelayCommand RefreshDevicesCommand { get; }

    /// <summary>
    /// Команда обновления списка промптов
    /// </summary>
    public IRelayCommand RefreshPromptsCommand { get; }

    /// <summary>
    /// Команда создания нового промпта
    /// </summary>
    public IRelayCommand NewPromptCommand { get; }

    /// <summary>
    /// Команда отмены редактирования/создания промпта
    /// </summary>
    public IRelayCommand CancelPromptEditCommand { get; }

    /// <summary>
    /// Команда сохранения промпта (создание или обновление)
    /// </summary>
    public IRelayCommand SavePromptCommand { get; }

    /// <summary>
    /// Команда редактирования промпта
    /// </summary>
    public IRelayCommand<Prompt> EditPromptCommand { get; }

    /// <summary>
    /// Команда удаления промпта
    /// </summary>
    public IRelayCommand<Prompt> DeletePromptCommand { get; }

    /// <summary>
    /// Команда редактирования выбранного промпта
    /// </summary>
    public IRelayCommand EditSelectedPromptCommand { get; }

    /// <summary>
    /// Команда удаления выбранного промпта
    /// </summary>
    public IRelayCommand DeleteSelectedPromptCommand { get; }


    /// <summary>
    /// The two "selected prompt" commands can run only while a prompt is selected.
    /// OnSelectedPromptChanged re-queries them whenever the selection changes.
    /// </summary>
    public ClientSettingsViewModel()
    {
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        RefreshDevicesCommand = new AsyncRelayCommand(LoadDevicesAsync);
        RefreshPromptsCommand = new AsyncRelayCommand(LoadPromptsAsync);
        NewPromptCommand = new RelayCommand(StartCreatePrompt);
        CancelPromptEditCommand = new RelayCommand(CancelPromptEdit);
        SavePromptCommand = new AsyncRelayCommand(SavePromptAsync);
        EditPromptCommand = new RelayCommand<Prompt>(StartEditPrompt);
        DeletePromptCommand = new AsyncRelayCommand<Prompt>(DeletePromptAsync);
        EditSelectedPromptCommand = new RelayCommand(EditSelectedPrompt, () => SelectedPrompt != null);
        DeleteSelectedPromptCommand = new AsyncRelayCommand(DeleteSelectedPromptAsync, () => SelectedPrompt != null);

        // Инициализация
        _ = InitializeAsync();
    }

    /// <summary>
    /// Инициализирует ViewModel
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            // The flag is set before any property is assigned. That way the change handlers fired
            // by loading values do not save them back or apply them to the window.
            _isInitializing = true;
            IsLoading = true;
            ErrorMessage = null;

            // Загружаем текущую конфигурацию
            UserConfig? config = CyroBex.Services.ConfigManager.Current;
            if (config == null)
            {
                Logger.Warning("ClientSettingsViewModel: ConfigManager.Current вернул null, используем дефолтный конфиг");
                // The fallback config exists only in memory. Every other value then comes from the
                // ?? and IsNullOrEmpty defaults below.
                config = new UserConfig { MessageHistorySize = 5 };
            }

            MessageHistorySize = config.MessageHistorySize ?? 5;
            AudioSourceType = string.IsNullOrEmpty(config.AudioSourceType) ? "SPEAKER" : config.AudioSourceType;
            ShowInTaskbar = config.ShowInTaskbar ?? true;
            AlwaysOnTop = config.AlwaysOnTop ?? true;
            PreventFocus = config.PreventFocus ?? true;

            // Загружаем настройки STT
            if (config.Stt != null)
            {
                SttModel = string.IsNullOrEmpty(config.Stt.SttModel) ? "MULTI_LANG_STREAM" : config.Stt.SttModel;
                MultiLangModelMode = config.Stt.MultiLangModelMode ?? string.Empty;
                MultiLangModelPeriodSec = config.Stt.MultiLangModelPeriodSec ?? 10;
            }
            else
            {
                SttModel = "MULTI_LANG_STREAM";
                MultiLangModelMode = string.Empty;
                MultiLangModelPeriodSec = 10;
            }

            // Загружаем устройства и промпты
            await LoadDevicesAsync();
            await LoadPromptsAsync();

            // Восстанавливаем выбранный промпт после загрузки списка
            if (config.SelectedPromptId.HasValue)
            {
                var selectedPrompt = Prompts.FirstOrDefault(p => p.Id == config.SelectedPromptId.Value);
                if (selectedPrompt != null)
                {
                    SelectedPrompt = selectedPrompt;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"ClientSettingsViewModel: ошибка инициализации", ex);
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Clearing the flag in finally means later edits autosave even if loading failed
            // partway.
            IsLoading = false;
            // Сбрасываем флаг инициализации, чтобы следующие изменения сохранялись
            _isInitializing = false;
        }
    }

    /// <summary>
    /// Загружает список аудиоустройств
    /// </summary>
    private async Task LoadDevicesAsync()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = null;

            // A name the user has already picked in this view wins over the saved config value.
            // For example, an empty SpeakerDeviceName with "Headphones" in the config keeps
            // "Headphones" as the candidate, but a current choice of "Speakers" keeps "Speakers".
            string preservedSpeaker = SpeakerDeviceName;
            string preservedMicrophone = MicrophoneDeviceName;

            // The lists are emptied before enumeration, so any bound picker shows no devices until
            // the refill below.
            SpeakerDevices.Clear();
            MicrophoneDevices.Clear();

            UserConfig? cfg = CyroBex.Services.ConfigManager.Current;
            string savedSpeakerName = string.IsNullOrEmpty(preservedSpeaker)
                ? cfg?.SpeakerDeviceName ?? string.Empty
                : preservedSpeaker;
            string savedMicrophoneName = string.IsNullOrEmpty(preservedMicrophone)
                ? cfg?.MicrophoneDeviceName ?? string.Empty
                : preservedMicrophone;

            // Device enumeration runs on a thread-pool thread. Items are added back through
            // UiSafe.Do because the observable collections are bound to the UI. The enumerator is
            // disposed when the lambda ends.
            await Task.Run(() =>
            {
                using MMDeviceEnumerator enumerator = new MMDeviceEnumerator();

                // Only active render endpoints are kept. Blank friendly names are dropped, and
                // duplicate names are collapsed because the selection is stored and matched by
                // name alone.
                List<string> speakers = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                    .Select(d => d.FriendlyName)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct()
                    .ToList();

                List<string> mics = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                    .Select(d => d.FriendlyName)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct()
                    .ToList();

                UiSafe.Do(() =>
                {
                    foreach (string s in speakers)
                    {
                        SpeakerDevices.Add(s);
                    }

                    foreach (string m in mics)
                    {
                        MicrophoneDevices.Add(m);
                    }
                });
            });

            // The candidate name is kept only if it still exists after the refresh; otherwise the
            // selection becomes empty. Outside initialization, that change starts an autosave, so
            // an unplugged device is written to the config as null.
            if (!string.IsNullOrEmpty(savedSpeakerName) && SpeakerDevices.Contains(savedSpeakerName))
            {
                SpeakerDeviceName = savedSpeakerName;
            }
            else
            {
                SpeakerDeviceName = string.Empty;
            }

            if (!string.IsNullOrEmpty(savedMicrophoneName) && MicrophoneDevices.Contains(savedMicrophoneName))
            {
                MicrophoneDeviceName = savedMicrophoneName;
            }
            else
            {
                MicrophoneDeviceName = string.Empty;
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"ClientSettingsViewModel: ошибка загрузки аудиоустройств", ex);
            // The ??= leaves an existing message in place and uses the generic text only when none
            // is set.
            ErrorMessage ??= "Не удалось загрузить список аудиоустройств";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Загружает список промптов
    /// </summary>
    private async Task LoadPromptsAsync()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = null;

            List<Prompt> prompts = await _promptService.GetPromptsAsync();
            // Assigning a new collection replaces the list rather than editing it in place, sorted
            // newest-updated first. SavePromptAsync later inserts new prompts at index 0 to match
            // this order.
            Prompts = new ObservableCollection<Prompt>(prompts.OrderByDescending(p => p.UpdatedAt));

            // Восстанавливаем выбранный промпт, если он есть в конфигурации
            UserConfig? config = CyroBex.Services.ConfigManager.Current;
            // The saved id is matched against the fresh list. If the id no longer exists, the
            // current selection is left as it was.
            if (config?.SelectedPromptId.HasValue == true)
            {
                var selectedPrompt = Prompts.FirstOrDefault(p => p.Id == config.SelectedPromptId.Value);
                if (selectedPrompt != null)
                {
                    // When this runs from RefreshPromptsCommand after initialization, the change
                    // handler saves the config again.
                    SelectedPrompt = selectedPrompt;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"ClientSettingsViewModel: ошибка загрузки промптов", ex);
            ErrorMessage ??= "Не удалось загрузить промпты";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Сохраняет конфигурацию
    /// </summary>
    private async Task SaveAsync()
    {
        // SaveCommand and the autosave handlers share this one save path.
        await SaveConfigAsync();
    }

    /// <summary>
    /// Сохраняет конфигурацию
    /// </summary>
    private async Task SaveConfigAsync()
    {
        try
        {
            // Игнорируем сохранение во время инициализации
            if (_isInitializing)
            {
                return;
            }

            var config = CyroBex.Services.ConfigManager.GetCached();

            // A non-positive history size is stored as the default. For example, 0 or -3 becomes
            // 5, while 7 stays 7.
            config.MessageHistorySize = MessageHistorySize > 0 ? MessageHistorySize : 5;
            config.AudioSourceType = AudioSourceType;
            config.ShowInTaskbar = ShowInTaskbar;
            config.AlwaysOnTop = AlwaysOnTop;
            config.PreventFocus = PreventFocus;
            // A null selection keeps the previously saved id, so clearing the selection never
            // erases it here. DeletePromptAsync clears the id explicitly for that reason.
            config.SelectedPromptId = SelectedPrompt?.Id ?? config.SelectedPromptId;

            // Сохраняем настройки STT
            if (config.Stt == null)
            {
                // The Stt section is created on demand, so an old config without it still receives
                // the speech settings.
                config.Stt = new SttConfig();
            }

            config.Stt.SttModel = SttModel;
            // Всегда сохраняем значения для MULTI_LANG_STREAM, независимо от выбранной модели
            config.Stt.MultiLangModelMode = string.IsNullOrEmpty(MultiLangModelMode) ? null : MultiLangModelMode;
            config.Stt.MultiLangModelPeriodSec = MultiLangModelPeriodSec;

            // Сохраняем устройства
            config.SpeakerDeviceName = string.IsNullOrWhiteSpace(SpeakerDeviceName) ? null : SpeakerDeviceName;
            config.MicrophoneDeviceName = string.IsNullOrWhiteSpace(MicrophoneDeviceName) ? null : MicrophoneDeviceName;

            // Сохраняем конфигурацию асинхронно без блокировки UI
            await CyroBex.Services.ConfigManager.UpdateConfigAsync(config);
            Logger.Debug("ClientSettingsViewModel: конфигурация автоматически сохранена");
        }
        catch (Exception ex)
        {
            Logger.Error($"ClientSettingsViewModel: ошибка автоматического сохранения конфигурации", ex);
            ErrorMessage = ex.Message;
        }

    }

    /// <summary>
    /// Начинает создание нового промпта
    /// </summary>
    private void StartCreatePrompt()
    {
        // Clearing SelectedPrompt here reaches OnSelectedPromptChanged with null, which raises the
        // visibility events but does not save. So the saved prompt id survives starting a new
        // prompt.
        IsPromptCreating = true;
        IsPromptEditing = false;
        SelectedPromptForEdit = null;
        SelectedPrompt = null;
        PromptTitle = string.Empty;
        PromptContent = string.Empty;
        OnPropertyChanged(nameof(IsPromptAreaVisible));
        OnPropertyChanged(nameof(IsPromptReadOnlyVisible));
    }

    /// <summary>
    /// Начинает редактирование промпта
    /// </summary>
    private void StartEditPrompt(Prompt? prompt)
    {
        if (prompt == null)
        {
            return;
        }

        // Editing reuses the creation form: IsPromptCreating opens the form, and IsPromptEditing
        // tells SavePromptAsync to update instead of create.
        IsPromptCreating = true;
        IsPromptEditing = true;
        SelectedPromptForEdit = prompt;
        PromptTitle = prompt.Title;
        PromptContent = prompt.Content;
        OnPropertyChanged(nameof(IsPromptAreaVisible));
        OnPropertyChanged(nameof(IsPromptReadOnlyVisible));
    }

    /// <summary>
    /// Начинает редактирование выбранного промпта
    /// </summary>
    private void EditSelectedPrompt()
    {
        if (SelectedPrompt == null)
        {
            return;
        }
        // This is the entry point for EditSelectedPromptCommand. The null check duplicates its
        // CanExecute guard for direct calls.
        StartEditPrompt(SelectedPrompt);
    }

    /// <summary>
    /// Отменяет редактирование/создание промпта
    /// </summary>
    private void CancelPromptEdit()
    {
        // Resetting both flags closes the form and sends the next save down the create path.
        // SelectedPrompt is left unchanged.
        IsPromptCreating = false;
        IsPromptEditing = false;
        SelectedPromptForEdit = null;
        PromptTitle = string.Empty;
        PromptContent = string.Empty;
        OnPropertyChanged(nameof(IsPromptAreaVisible));
        OnPropertyChanged(nameof(IsPromptReadOnlyVisible));
    }

    /// <summary>
    /// Сохраняет промпт (создание или обновление)
    /// </summary>
    private async Task SavePromptAsync()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = null;

            // Валидация
            if (string.IsNullOrWhiteSpace(PromptTitle) || string.IsNullOrWhiteSpace(PromptContent))
            {
                ErrorMessage = "Заполните все поля промпта";
                return;
            }

            Prompt result;
            if (IsPromptEditing && SelectedPromptForEdit != null)
            {
                // Обновление существующего промпта
                result = await _promptService.UpdatePromptAsync(
                    SelectedPromptForEdit.Id,
                    PromptTitle.Trim(),
                    PromptContent);

                // IndexOf finds the slot of the object being edited so the server's returned
                // prompt can replace it. If that object is no longer in the list, the form just
                // closes.
                var index = Prompts.IndexOf(SelectedPromptForEdit);
                if (index >= 0)
                {
                    // The selection is compared by Id before replacement, because after the swap
                    // the list holds a different object.
                    var wasSelected = SelectedPrompt?.Id == result.Id;
                    Prompts[index] = result;
                    // Если обновленный промпт был выбран, обновляем SelectedPrompt и сохраняем в конфигурацию
                    if (wasSelected)
                    {
                        // The flag is raised briefly so assigning the new instance to
                        // SelectedPrompt does not start its own save. The previous value is then
                        // restored and exactly one save is started explicitly.
                        var wasInitializing = _isInitializing;
                        _isInitializing = true;
                        var updatedPrompt = Prompts[index];
                        CancelPromptEdit();
                        SelectedPrompt = updatedPrompt;
                        _isInitializing = wasInitializing;
                        _ = SaveConfigAsync();
                    }
                    else
                    {
                        CancelPromptEdit();
                    }
                }
                else
                {
                    CancelPromptEdit();
                }
            }
            else
            {
                // Создание нового промпта
                result = await _promptService.CreatePromptAsync(PromptTitle.Trim(), PromptContent);
                // The new prompt goes to the top, matching the newest-first order. Because
                // assigning SelectedPrompt below happens outside initialization, the selection
                // handler also starts a save.
                Prompts.Insert(0, result);
                CancelPromptEdit();
                // Сразу выбираем созданный промпт и сохраняем в конфигурацию
                SelectedPrompt = result;
                _ = SaveConfigAsync();
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"ClientSettingsViewModel: ошибка сохранения промпта", ex);
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Удаляет промпт
    /// </summary>
    private async Task DeletePromptAsync(Prompt? prompt)
    {
        if (prompt == null)
        {
            return;
        }

        // Показываем диалог подтверждения
        var confirmed = await ShowConfirmDialogAsync(
            "Подтверждение удаления",
            $"Вы уверены, что хотите удалить промпт \"{prompt.Title}\"?");

        if (!confirmed)
        {
            return;
        }

        try
        {
            IsLoading = true;
            ErrorMessage = null;

            var promptId = prompt.Id;
            // The selection is captured before the service call and the list removal, since both
            // could change what SelectedPrompt refers to.
            var wasSelected = SelectedPrompt?.Id == promptId;

            await _promptService.DeletePromptAsync(promptId);

            Prompts.Remove(prompt);

            // If the deleted prompt is open in the form, the form is closed so a later save cannot
            // try to update a prompt that no longer exists.
            if (SelectedPromptForEdit == prompt)
            {
                CancelPromptEdit();
            }

            // Если удалили выбранный промпт, очищаем выбор и обновляем конфигурацию
            if (wasSelected)
            {
                // Setting the selection to null does not save, and SaveConfigAsync would keep the
                // old id anyway. So the id is cleared directly on the cached config here.
                SelectedPrompt = null;
                // Обновляем конфигурацию, чтобы удалить ID удаленного промпта
                var config = CyroBex.Services.ConfigManager.GetCached();
                config.SelectedPromptId = null;
                await CyroBex.Services.ConfigManager.UpdateConfigAsync(config);
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"ClientSettingsViewModel: ошибка удаления промпта", ex);
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Удаляет выбранный промпт
    /// </summary>
    private async Task DeleteSelectedPromptAsync()
    {
        if (SelectedPrompt == null)
        {
            return;
        }
        // DeleteSelectedPromptCommand routes here; confirmation and cleanup all happen in
        // DeletePromptAsync.
        await DeletePromptAsync(SelectedPrompt);
    }

    /// <summary>
    /// Показывает диалог подтверждения
    /// </summary>
    private async Task<bool> ShowConfirmDialogAsync(string title, string message)
    {
        var dialog = new ConfirmDialogWindow { Title = title };
        dialog.SetMessage(message);
        
        // The dialog's owner is the currently active window, or the lifetime's MainWindow if none
        // is active. Both may be null outside a classic desktop lifetime.
        var mainWindow = (global::Avalonia.Application.Current?.ApplicationLifetime as ClassicDesktopStyleApplicationLifetime)
            ?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) 
            ?? (global::Avalonia.Application.Current?.ApplicationLifetime as ClassicDesktopStyleApplicationLifetime)?.MainWindow;
        return await dialog.ShowDialogAsync(mainWindow);
    }

    /// <summary>
    /// Обработчик изменения SelectedPrompt.
    /// </summary>
    partial void OnSelectedPromptChanged(Prompt? value)
    {
        // Both selected-prompt commands re-evaluate their SelectedPrompt != null guard here. The
        // two computed visibility properties are re-raised too.
        EditSelectedPromptCommand.NotifyCanExecuteChanged();
        DeleteSelectedPromptCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(IsPromptAreaVisible));
        OnPropertyChanged(nameof(IsPromptReadOnlyVisible));
        // Only a non-null selection is saved. A null selection would not change the stored id
        // anyway, because of the ?? in SaveConfigAsync.
        if (!_isInitializing && value != null)
        {
            _ = SaveConfigAsync();
        }
    }

    /// <summary>
    /// Обработчик изменения MessageHistorySize.
    /// </summary>
    partial void OnMessageHistorySizeChanged(int value)
    {
        // Each handler below follows the same rule: skip while initializing, otherwise start a
        // save without awaiting it.
        if (!_isInitializing)
        {
            _ = SaveConfigAsync();
        }
    }

    /// <summary>
    /// Обработчик изменения AudioSourceType.
    /// </summary>
    partial void OnAudioSourceTypeChanged(string value)
    {
        if (!_isInitializing)
        {
            _ = SaveConfigAsync();
        }
    }

    /// <summary>
    /// Обработчик изменения ShowInTaskbar.
    /// </summary>
    partial void OnShowInTaskbarChanged(bool value)
    {
        // During initialization the window is not updated from the loaded value, because this
        // branch is skipped; only later user changes reach MainWindow. The same holds for
        // AlwaysOnTop and PreventFocus.
        if (!_isInitializing)
        {
            // Применяем изменение к главному окну
            ApplyShowInTaskbarToMainWindow(value);
            _ = SaveConfigAsync();
        }
    }

    /// <summary>
    /// Обработчик изменения AlwaysOnTop.
    /// </summary>
    partial void OnAlwaysOnTopChanged(bool value)
    {
        if (!_isInitializing)
        {
            // Применяем изменение к главному окну
            ApplyAlwaysOnTopToMainWindow(value);
            _ = SaveConfigAsync();
        }
    }

    /// <summary>
    /// Обработчик изменения PreventFocus.
    /// </summary>
    partial void OnPreventFocusChanged(bool value)
    {
        if (!_isInitializing)
        {
            // Применяем изменение к главному окну
            ApplyPreventFocusToMainWindow(value);
            _ = SaveConfigAsync();
        }
    }

    /// <summary>
    /// Обработчик изменения SttModel.
    /// </summary>
    partial void OnSttModelChanged(string value)
    {
        if (!_isInitializing)
        {
            _ = SaveConfigAsync();
        }
    }

    /// <summary>
    /// Обработчик изменения SpeakerDeviceName.
    /// </summary>
    partial void OnSpeakerDeviceNameChanged(string value)
    {
        if (!_isInitializing)
        {
            // This also fires when LoadDevicesAsync clears or restores the name after
            // initialization, not only on user picks.
            _ = SaveConfigAsync();
        }
    }

    /// <summary>
    /// Обработчик изменения MicrophoneDeviceName.
    /// </summary>
    partial void OnMicrophoneDeviceNameChanged(string value)
    {
        if (!_isInitializing)
        {
            // Like the speaker handler, this runs after a device refresh that changes the
            // microphone selection.
            _ = SaveConfigAsync();
        }
    }
}
