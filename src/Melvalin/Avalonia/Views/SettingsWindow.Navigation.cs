/*
 * Builds the settings window's navigation and its open, save and cancel lifecycle. The constructor
 * loads a working copy of the config and records the initial theme and taskbar flags. It then adds
 * the nav buttons, registers the panel factories by tag and opens the Balance panel. Panels are
 * built on first display and cached, so their state survives switching between them. Saving runs
 * each save action in order, persists `_config` and publishes it as `AppState.Config`. Any other
 * close path restores the theme and chrome colors from `AppState.Config`.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ChatWindow.Localization;
using Melvalin.Avalonia.Audio;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using Const = Melvalin.Avalonia.Const;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow : ProtectedWindow
{
    /// <summary>
    /// Builds the header row for a color grid. Six fixed-width columns hold labels in columns 1, 3
    /// and 5, so columns 0, 2 and 4 stay empty. Label texts are set inside UiSafe.Do.
    /// </summary>
    private static Grid ColorHeader()
    {
        Grid header = new Grid { ColumnDefinitions = new ColumnDefinitions("235,82,44,82,44,44"), Margin = new Thickness(0, 0, 0, 5) };
        TextBlock backgroundHeader = new TextBlock { FontWeight = FontWeight.SemiBold };
        UiSafe.Do(backgroundHeader, () => backgroundHeader.Text = T("Цвет фона"));
        Grid.SetColumn(backgroundHeader, 1);
        TextBlock textHeader = new TextBlock { FontWeight = FontWeight.SemiBold };
        UiSafe.Do(textHeader, () => textHeader.Text = T("Цвет текста"));
        Grid.SetColumn(textHeader, 3);
        TextBlock noBackgroundHeader = new TextBlock { FontSize = 10, FontWeight = FontWeight.SemiBold, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
        UiSafe.Do(noBackgroundHeader, () => noBackgroundHeader.Text = Tr("no_background"));
        Grid.SetColumn(noBackgroundHeader, 5);
        header.Children.Add(backgroundHeader);
        header.Children.Add(textHeader);
        header.Children.Add(noBackgroundHeader);
        return header;
    }

    /// <summary>
    /// Offers all three audio sources (0, 1 and 2, with 2 as the default) only when the platform
    /// can capture speakers. Otherwise it shows a disabled microphone-only combo. Controls are kept
    /// in fields so UpdateSpeakerPriorityVisibility can read and change them later.
    /// </summary>
    private Control BuildAudioPanel()
    {
        StackPanel panel = Section("Аудио настройки");
        panel.Children.Add(SectionTitle("Источник звука для распознавания", 12));
        if (AudioCaptureBackendFactory.SupportsSpeakerCapture)
        {
            _audioSourceCombo = BoundIntCombo("AudioSourceType", new IntOption[] { new IntOption(0, "Динамики"), new IntOption(1, "Микрофон"), new IntOption(2, "Динамики+Микрофон") }, 2, 220);
        }
        else
        {
            // This combo is not bound to config, so the registered step below is what writes the
            // value.
            IntOption[] microphoneOnly = { new IntOption(1, "Микрофон") };
            _audioSourceCombo = new ComboBox
            {
                ItemsSource = microphoneOnly,
                SelectedItem = microphoneOnly[0],
                Width = 220,
                HorizontalAlignment = HorizontalAlignment.Left,
                IsEnabled = false
            };
            // Forces AudioSourceType to 1 (microphone) on save, whatever an earlier config held.
            Register(() => _config.SetInt("AudioSourceType", 1));
        }
        // Each change of source re-evaluates whether the speaker-priority option applies.
        _audioSourceCombo.SelectionChanged += (_, _) => UpdateSpeakerPriorityVisibility();
        panel.Children.Add(_audioSourceCombo);
        _speakerPriorityCheckBox = AddCheckBox(panel, "SpeakerPriorityWhenBothVoices", "Если голос будет одновременно в обоих источниках звука, приоритет отдается динамикам (чтобы в микрофон не попадал звук из динамиков). Опция всегда работает в режиме Мультиязычная", false, 0);
        AddCheckBox(panel, "ShowAudioEqualizer", "Показывать эквалайзер во время сессии", false, 0);
        panel.Children.Add(SectionTitle("Устройства", 16));
        _microphoneCombo = BoundAudioDeviceCombo("MicrophoneSource", "MicrophoneSourceName", AudioDeviceKind.Microphone, string.Empty, 320);
        panel.Children.Add(LabeledControl("Микрофон:", _microphoneCombo, HotkeyGestureTextBoxWidth, false));
        _speakerCombo = BoundAudioDeviceCombo("SpeakerSource", "SpeakerSourceName", AudioDeviceKind.Speaker, string.Empty, 320);
        // The speaker device combo stays visible but cannot be changed when speaker capture is
        // unsupported.
        _speakerCombo.IsEnabled = AudioCaptureBackendFactory.SupportsSpeakerCapture;
        panel.Children.Add(LabeledControl("Динамики:", _speakerCombo, HotkeyGestureTextBoxWidth, false));
        AddCheckBox(panel, "LogSessionToWav", "Сохранять аудио в папку audio", false, 0);
        // Runs once after every control exists, so the checkbox's initial visibility matches the
        // combo's initial selection.
        UpdateSpeakerPriorityVisibility();
        WrapContentInFrame(panel, 1);
        return panel;
    }

    /// <summary>
    /// Shows the speaker-priority checkbox only when the selected source has value 2 (speakers plus
    /// microphone). For a multi-stream STT model it forces the box checked and disabled; otherwise
    /// it re-enables it. For example, value 1 hides the box, while value 2 with a multi-stream
    /// model shows it checked and locked.
    /// </summary>
    private void UpdateSpeakerPriorityVisibility()
    {
        // Returns early until the Audio panel has been built, because both controls are created
        // lazily there.
        if (_speakerPriorityCheckBox is null || _audioSourceCombo?.SelectedItem is not IntOption selected)
        {
            return;
        }
        _speakerPriorityCheckBox.IsVisible = selected.Value == 2;
        if (IsSelectedSttModelMultiStream())
        {
            _speakerPriorityCheckBox.IsChecked = true;
            _speakerPriorityCheckBox.IsEnabled = false;
            return;
        }
        _speakerPriorityCheckBox.IsEnabled = true;
    }

    /// <summary>
    /// Stays null until the window closes. Only the save path sets it to true, and the Closed
    /// handler turns a remaining null into false.
    /// </summary>
    internal bool? Result { get; private set; }
    internal bool MainVisualSettingsSaved { get; private set; }
    internal event System.Action<string>? MainFontFamilyChanged;
    internal event System.Action<string, string>? MainChromeColorsChanged;

    /// <summary>
    /// The order matters here. InitializeComponent must run before named controls such as
    /// UiUserIdTextBox are used. `_config` must be loaded before BuildNavigation reads
    /// LastLoginEmail. Factories must be registered before ShowPanel("Balance"), or that call would
    /// log an unknown panel and show nothing.
    /// </summary>
    public SettingsWindow()
    {
        InitializeComponent(true);
        ApplyPlatformMetrics();
        TranslationManager.ApplyTranslations(this);
        LogHelper.Log("[UserAction] Settings window opened");
        _config = JsonConfigStore.Load();
        // These snapshots let cancel and close restore the theme and dock visibility that were
        // active when the window opened.
        _initialTheme = _config.GetString("Theme", "Light");
        ApplicationThemeService.ApplyFromConfig(_config);
        _initialHideInTaskManager = _config.GetBool("HideInTaskManager", false);
        _initialShowInTaskBar = _config.GetBool("ShowInTaskBar", false);
        UiSafe.Do(UiUserIdTextBox, () => UiUserIdTextBox.Text = _config.GetString("LastLoginEmail", string.Empty));
        // Started without awaiting, so the constructor finishes while the user id loads.
        _ = LoadUiUserIdAsync();
        BuildNavigation();
        RegisterPanelFactories();
        WireWindowControls();
        // Re-raises the teleprompter whenever this window moves, resizes or gains focus.
        PositionChanged += (_, _) => TeleprompterManager.EnsureAboveProgramWindows();
        SizeChanged += (_, _) => TeleprompterManager.EnsureAboveProgramWindows();
        Activated += (_, _) => TeleprompterManager.EnsureAboveProgramWindows();
        // Any close that did not save undoes live previews: dock visibility returns to its initial
        // value, and theme and chrome colors come back from the still-unchanged AppState.Config.
        // Timers, previews, external page windows and the payment check are stopped on every
        // close.
        Closed += (_, _) =>
        {
            Result ??= false;
            if (Result != true)
            {
                MacDockVisibilityPlatform.Apply(_initialShowInTaskBar);
                ApplicationThemeService.ApplyFromConfig(AppState.Config);
                NotifyMainChromeColorsChanged(AppState.Config);
            }
            StopKnowledgeStatusTimer();
            DisposeStealthIconPreview();
            RestoreExternalPageWindows();
            StopPaymentStatusCheck(hideStatus: true);
        };
        ShowPanel("Balance");
    }

    private void ApplyPlatformMetrics()
    {
        ISettingsWindowPlatformMetrics metrics = SettingsWindowPlatformMetrics.Create();
        Height = metrics.WindowHeight;
    }

    /// <summary>
    /// Throws for a tag without a factory; ShowPanel checks ContainsKey first, so it never reaches
    /// the throw. Translations are applied per panel because the panel is created after the
    /// constructor translated the window.
    /// </summary>
    private Control CreatePanel(string tag)
    {
        if (!_panelFactories.TryGetValue(tag, out Func<Control>? factory))
        {
            throw new InvalidOperationException("Unknown settings panel: " + tag);
        }
        Control panel = factory();
        TranslationManager.ApplyTranslations(panel);
        return panel;
    }

    /// <summary>
    /// Translates a literal UI string, whereas Tr looks a text up by key and Tf formats a keyed
    /// text with arguments.
    /// </summary>
    private static string T(string text)
    {
        return TranslationManager.TranslateUiText(text);
    }

    private static string Tr(string key)
    {
        return TranslationManager.GetUiTranslation(key);
    }

    private static string Tf(string key, params object[] args)
    {
        return TranslationManager.FormatUi(key, args);
    }

    /// <summary>
    /// The title-bar close button and the Cancel button share one cancel path.
    /// </summary>
    private void WireWindowControls()
    {
        CloseButton.Click += (_, _) => CancelAndClose();
        CancelButton.Click += (_, _) => CancelAndClose();
        OkButton.Click += async (_, _) => await SaveAndCloseAsync();
        HeaderBar.PointerPressed += HeaderBarOnPointerPressed;
    }

    /// <summary>
    /// Writes the initial theme back into the working config. It then applies the theme from
    /// AppState.Config rather than `_config`, so the unsaved edits stop being shown.
    /// </summary>
    private void CancelAndClose()
    {
        LogHelper.Log("[UserAction] Settings window canceled");
        _config.SetString("Theme", _initialTheme);
        ApplicationThemeService.ApplyFromConfig(AppState.Config);
        NotifyMainChromeColorsChanged(AppState.Config);
        CloseWithResult(false);
    }

    /// <summary>
    /// Result is set before Close so that the Closed handler sees it and its null-coalescing
    /// default does not overwrite it.
    /// </summary>
    private void CloseWithResult(bool result)
    {
        Result = result;
        Close(result);
    }

    /// <summary>
    /// Dragging starts only on a left press outside buttons and text boxes, so clicks and text
    /// editing inside the header keep working.
    /// </summary>
    private void HeaderBarOnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed &&
            e.Source is not Button &&
            e.Source is not TextBox)
        {
            BeginMoveDrag(e);
        }
    }

    /// <summary>
    /// Save actions run in registration order. The first non-blank error is shown in dark red in
    /// UiUserIdTextBox, and the method returns with the window open and nothing written to disk.
    /// Changes that earlier actions made to `_config` stay in memory.
    /// </summary>
    private async Task SaveAndCloseAsync()
    {
        LogHelper.Log("[UserAction] Settings save clicked");
        // Re-applies the multi-stream rule first, so a forced speaker-priority value is in place
        // before the save actions read it.
        UpdateSpeakerPriorityVisibility();
        foreach (Func<string> save in _saveActions)
        {
            string error = save();
            if (!string.IsNullOrWhiteSpace(error))
            {
                UiSafe.Do(UiUserIdTextBox, () =>
                {
                    UiUserIdTextBox.Text = error;
                    UiUserIdTextBox.Foreground = Brushes.DarkRed;
                });
                LogHelper.Log("[UserAction] Settings save validation failed: " + error);
                return;
            }
        }
        // Window bounds are synced into the config before Save, so they are written in the same
        // pass.
        SyncTeleprompterWindowBounds();
        _config.Save();
        AppState.Config = _config;
        ApplicationThemeService.ApplyFromConfig(_config);
        NotifyMainChromeColorsChanged(_config);
        await ShowRestartMessageIfNeededAsync();
        LogHelper.Log("[UserAction] Settings saved");
        CloseWithResult(true);
    }

    /// <summary>
    /// The order of calls sets the order of the buttons. Knowledge and Stealth are added under the
    /// same conditions RegisterPanelFactories uses for their factories. Session history, personal
    /// account and logout run their own actions instead of showing a panel.
    /// </summary>
    private void BuildNavigation()
    {
        AddNavButton("Balance", "💰", "nav_balance", 1);
        AddNavButton("General", "⚙", "nav_general", 1);
        AddNavButton("Templates", "📋", "nav_templates", 1);
        AddNavButton("SttModel", "🎙", "nav_stt_model", 1);
        AddNavButton("Appearance", "🎨", "nav_appearance", 1);
        AddNavButton("Chat", "💬", "nav_chat", 1);
        AddNavButton("Clarifications", "✦", "nav_clarifications", 1);
        AddNavButton("Audio", "🔊", "nav_audio", 1);
        AddNavButton("Hotkeys", "⌨", "nav_hotkeys", 1);
        AddNavButton("Advisor", "🔒", "nav_advisor", 1);
        AddNavButton("Teleprompter", "📜", "nav_teleprompter", 1);
        if (SettingsFeatureAvailability.IsKnowledgeBaseVisible)
        {
            AddNavButton("Knowledge", "📖", "nav_knowledge", 1);
        }
        if (OperatingSystem.IsMacOS())
        {
            AddNavButton("Stealth", "◉", "nav_stealth", 1);
        }
        AddNavButton("ShareSessions", "💬", "nav_sessions", 1, OpenSessionHistoryAsync);
        // Shows the last login email under the nav buttons, but only when one is stored.
        string lastLoginEmail = _config.GetString("LastLoginEmail", string.Empty);
        if (!string.IsNullOrWhiteSpace(lastLoginEmail))
        {
            TextBlock userIdText = new TextBlock { Text = lastLoginEmail, TextWrapping = TextWrapping.Wrap, FontSize = 10, Margin = new Thickness(5, 10, 5, 0) };
            TextBlock linkText = userIdText;
            linkText.Classes.Add("muted-text");
            NavPanel.Children.Add(linkText);
        }
        // Whichever account button comes first gets a top margin of 10 to set it apart. That is
        // PersonalAccount when the language is supported, otherwise Logout.
        if (PersonalAccountLinkService.IsSupportedLanguage(TranslationManager.GetCurrentLanguageTag()))
        {
            AddNavButton("PersonalAccount", "👤", "nav_personal_account", 10, OpenPersonalAccountAsync);
            AddNavButton("Logout", "⇥", "nav_logout", 1, LogoutAsync);
        }
        else
        {
            AddNavButton("Logout", "⇥", "nav_logout", 10, LogoutAsync);
        }
        TextBlock footerTextBlock = new TextBlock { FontSize = 10, Margin = new Thickness(5, 10, 5, 5) };
        TextBlock footerText = footerTextBlock;
        UiSafe.Do(footerText, () => footerText.Text = Const.VERSION);
        footerText.Classes.Add("muted-text");
        NavPanel.Children.Add(footerText);
    }

    /// <summary>
    /// Icons longer than two UTF-16 units get a smaller font. For example, "💰" is a surrogate pair
    /// of length 2 and stays at 16. Registering the same tag twice replaces the dictionary entry,
    /// but both buttons stay in NavPanel.
    /// </summary>
    private void AddNavButton(string tag, string icon, string translationKey, double topMargin = 1, Func<System.Threading.Tasks.Task>? onClick = null)
    {
        TextBlock iconTextBlock = new TextBlock { Width = 24, FontSize = icon.Length > 2 ? 12 : 16, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        TextBlock iconText = iconTextBlock;
        UiSafe.Do(iconText, () => iconText.Text = icon);
        TextBlock titleTextBlock = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        TextBlock titleText = titleTextBlock;
        UiSafe.Do(titleText, () => titleText.Text = Tr(translationKey));
        Button buttonBuilder = new Button
        {
            Tag = tag,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { iconText, titleText }
            },
            Margin = new Thickness(0, topMargin, 0, 1)
        };
        Button button = buttonBuilder;
        button.Classes.Add("nav-button");
        // When a custom action is given, it is awaited and the panel switch is skipped.
        button.Click += async (_, _) =>
        {
            LogHelper.Log("[UserAction] Settings navigation clicked: " + tag);
            if (onClick is not null)
            {
                await onClick();
                return;
            }
            ShowPanel(tag);
        };
        _navButtons[tag] = button;
        NavPanel.Children.Add(button);
    }

    /// <summary>
    /// Keys must match the tags that BuildNavigation and ShowPanel use, so that a nav click finds
    /// its builder.
    /// </summary>
    private void RegisterPanelFactories()
    {
        _panelFactories["Balance"] = BuildBalancePanel;
        _panelFactories["General"] = BuildGeneralPanel;
        if (OperatingSystem.IsMacOS())
        {
            _panelFactories["Stealth"] = BuildStealthPanel;
        }
        _panelFactories["Templates"] = BuildTemplatesPanel;
        _panelFactories["SttModel"] = BuildSttModelPanel;
        _panelFactories["Appearance"] = BuildAppearancePanel;
        _panelFactories["Chat"] = BuildChatPanel;
        _panelFactories["Clarifications"] = BuildClarificationsPanel;
        _panelFactories["ShotMonitor"] = BuildShotMonitorPanel;
        _panelFactories["Audio"] = BuildAudioPanel;
        _panelFactories["Hotkeys"] = BuildHotkeysPanel;
        _panelFactories["Teleprompter"] = BuildTeleprompterPanel;
        _panelFactories["Advisor"] = BuildHotkeyProtectionPanel;
        if (SettingsFeatureAvailability.IsKnowledgeBaseVisible)
        {
            _panelFactories["Knowledge"] = BuildKnowledgePanel;
        }
        _panelFactories["ShareSessions"] = BuildSessionsPanel;
    }

    /// <summary>
    /// Looks in the panel cache first; on a miss with no factory it logs and returns, leaving the
    /// current content unchanged. Tags are compared case-insensitively when marking the selected
    /// nav button.
    /// </summary>
    private void ShowPanel(string tag)
    {
        if (!_panels.TryGetValue(tag, out Control? panel))
        {
            if (!_panelFactories.ContainsKey(tag))
            {
                LogHelper.Log("[Settings] Unknown panel requested: " + tag);
                return;
            }
            panel = CreatePanel(tag);
            _panels[tag] = panel;
        }
        LogHelper.Log("[Settings] Showing panel: " + tag);
        ContentHost.Content = panel;
        foreach (var kv in _navButtons)
        {
            if (kv.Key.Equals(tag, StringComparison.OrdinalIgnoreCase))
            {
                if (!kv.Value.Classes.Contains("selected"))
                {
                    kv.Value.Classes.Add("selected");
                }
            }
            else
            {
                kv.Value.Classes.Remove("selected");
            }
        }
        // Balance requests a non-forced load, which does nothing after the first one. Knowledge is
        // re-initialized every time it is shown.
        if (tag == "Balance")
        {
            _ = LoadBalancePanelAsync(false, false);
        }
        else if (tag == "Knowledge")
        {
            _ = InitializeKnowledgePanelAsync();
        }
    }

    /// <summary>
    /// The status line starts hidden and is shown by SetBalanceStatus during loads. DataActionRow
    /// fills `_multilangEndDateText` through its out parameter.
    /// </summary>
    private Control BuildBalancePanel()
    {
        StackPanel panel = Section("Баланс и подписки");
        _balanceStatusText = new TextBlock { Text = string.Empty, IsVisible = false, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        panel.Children.Add(_balanceStatusText);
        _buyMultilangButton = new Button { Content = "Приобрести", Width = 100, Height = 26 };
        _buyMultilangButton.Click += async (_, _) => await OnBuySubscriptionAsync();
        panel.Children.Add(Frame(SectionTitle("Подписка", 14), GridRows(
            DataActionRow("Действует до:", out _multilangEndDateText, "—", _buyMultilangButton))));
        return panel;
    }

    /// <summary>
    /// Sets `_balanceLoaded` before awaiting, so a second call during a load returns true at once.
    /// The flag is not cleared on failure, so only a forced call retries after an error.
    /// preserveStatus leaves the status line untouched on both success and failure.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> LoadBalancePanelAsync(bool force = false, bool preserveStatus = false)
    {
        if (_balanceLoaded && !force)
        {
            return true;
        }
        _balanceLoaded = true;
        if (!preserveStatus)
        {
            SetBalanceStatus(T("Загрузка баланса..."), StatusPendingBrush, true);
        }
        try
        {
            await SubscriptionService.RefreshSubscriptionsAsync(AppState.UserId);
            // Only the COMPLEX subscription is shown, and a null result means the user has none.
            UserSubscriptionResponse? multilangSub = SubscriptionService.GetSubscriptionByType(SubscriptionType.COMPLEX);
            UiSafe.Do(this, () =>
            {
                UpdateBalanceControlsState();
                if (multilangSub is null)
                {
                    _multilangEndDateText.Text = "Нет подписки";
                    _buyMultilangButton.Content = "Приобрести";
                }
                else
                {
                    InitializeUi(_multilangEndDateText, _buyMultilangButton, multilangSub);
                }
            });
            if (!preserveStatus)
            {
                SetBalanceStatus(string.Empty, Brushes.Gray, false);
            }
            return true;
        }
        catch
        {
            if (!preserveStatus)
            {
                SetBalanceStatus(Tr("error_subscription_load_failed"), StatusErrorBrush, true);
            }
            return false;
        }
    }
}
