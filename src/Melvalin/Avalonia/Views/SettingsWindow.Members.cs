using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// The window's named parts, the state its sections share, and the members their code calls.
/// </summary>
public partial class SettingsWindow
{
    private const double HotkeyGestureTextBoxWidth = 180;
    private const string HotkeyGridColumnDefinitions = "*,190,36";
    private const string DefaultFontFamilyName = ApplicationFontFamilySettings.DefaultFontFamilyName;
    private const string AlwaysUseVirtualCursorForRegionShotKey = "AlwaysUseVirtualCursorForRegionShot";

    private const string CrossIconPathData = "M2,0 L8,6 L14,0 L16,2 L10,8 L16,14 L14,16 L8,10 L2,16 L0,14 L6,8 L0,2 Z";
    private const string ChevronRightPathData = "M5,1 L12,8 L5,15 L3,13 L8,8 L3,3 Z";
    private const string ChevronDownPathData = "M1,5 L8,12 L15,5 L13,3 L8,8 L3,3 Z";
    private const string TemplateAddPathData = "M7,1 H9 V7 H15 V9 H9 V15 H7 V9 H1 V7 H7 Z";
    private const string TemplateEditPathData = "M11,1 L15,5 L5,15 H1 V11 Z M3,12 V13 H4 L11,6 L10,5 Z";
    private const string TemplateDeletePathData = "M5,1 H11 V3 H15 V5 H1 V3 H5 Z M2,6 H14 L13,15 H3 Z";
    private const string TemplateSavePathData = "M1,8 L3,6 L6,9 L13,2 L15,4 L6,13 Z";
    private const string StealthCopyPathData = "M4,0 H14 V12 H12 V2 H4 Z M1,3 H11 V16 H1 Z M3,5 V14 H9 V5 Z";

    private Grid HeaderBar = null!;
    private TextBox UiUserIdTextBox = null!;
    private Button CloseButton = null!;
    private Button CancelButton = null!;
    private Button OkButton = null!;
    private StackPanel NavPanel = null!;
    private ContentControl ContentHost = null!;

    private readonly JsonConfigStore _config;
    private readonly string _initialTheme;
    private readonly bool _initialHideInTaskManager;
    private readonly bool _initialShowInTaskBar;
    private readonly List<Func<string>> _saveActions = [];
    private readonly Dictionary<string, Func<Control>> _panelFactories = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Control> _panels = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Button> _navButtons = new(StringComparer.OrdinalIgnoreCase);
    private readonly PaymentApiService _paymentApiService = new();
    private readonly KnowledgeApiService _knowledgeApiService = new();
    private readonly TelegramApiClient _telegramApiClient = new();

    // Balance and payment.
    private TextBlock? _balanceStatusText;
    private Button _buyMultilangButton = null!;
    private TextBlock _multilangEndDateText = null!;
    private bool _balanceLoaded;
    private DispatcherTimer? _paymentStatusTimer;
    private DispatcherTimer? _dotAnimationTimer;
    private DateTime _paymentStartTime;
    private bool _isCheckingPaymentStatus;
    private bool _paymentSucceeded;
    private bool _currentPaymentSucceeded;
    private DateTime? _subscriptionEndDateBeforePayment;
    private string _currentPaymentStatusText = string.Empty;
    private int _dotAnimationCounter;
    private ExternalPageParkingSession? _externalPageParkingSession;

    // AI models.
    private ComboBox? _aiModelCombo;
    private ComboBox? _shotAiModelCombo;
    private TextBlock? _aiModelLimitText;
    private List<AiModelDto> _answerModels = [];
    private List<AiModelDto> _shotModels = [];
    private bool _aiModelsLoaded;
    private bool _updatingAiModelsUi;

    // Telegram.
    private TextBox _telegramInputBox = null!;
    private TextBlock _telegramApprovalIcon = null!;
    private Button _telegramConnectButton = null!;
    private string _serverTelegram = string.Empty;
    private bool _serverTelegramApproved;
    private bool _telegramInitialized;
    private int _telegramCooldownSeconds;
    private DispatcherTimer? _telegramCooldownTimer;

    // Speech recognition and audio.
    private ComboBox? _sttModelCombo;
    private ComboBox? _sttModeCombo;
    private TextBox? _sttPeriodTextBox;
    private TextBox? _sttSilenceTextBox;
    private StackPanel? _sttOptionsPanel;
    private StackPanel? _sttPeriodPanel;
    private StackPanel? _sttSilencePanel;
    private TextBlock? _sttModelDescriptionText;
    private TextBlock? _sttModeHintText;
    private ComboBox? _audioSourceCombo;
    private CheckBox? _speakerPriorityCheckBox;
    private ComboBox? _microphoneCombo;
    private ComboBox? _speakerCombo;

    // Appearance and chat.
    private readonly Dictionary<string, InterfaceColorControls> _interfaceColorControls = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TextBox> _appearanceColorTextBoxes = new(StringComparer.OrdinalIgnoreCase);
    private bool _updatingInterfaceColorSliders;
    private bool _updatingAppearanceColorTextBoxes;
    private bool _appearanceColorDialogOpen;
    private ComboBox? _chatDirectionCombo;
    private ComboBox? _chatShiftCombo;
    private Control? _chatShiftPanel;
    private TextBlock? _chatFromTopHintText;
    private CheckBox? _showQuestionInputLineCheckBox;
    private bool _syncingMainFormVisibilityCheckBoxes;
    private bool _questionInputRequiredMessageShowing;

    // Hotkeys, clarifications and key protection.
    private List<HotkeyActionConfig>? _hotkeyActions;
    private bool _hotkeysSaveRegistered;
    private readonly Dictionary<string, List<TextBox>> _hotkeyTextBoxes = new(StringComparer.OrdinalIgnoreCase);
    private bool _syncingHotkeyTextBoxes;
    private List<AnswerClarificationModel> _answerClarifications = [];
    private readonly Dictionary<string, List<CheckBox>> _modifierProtectionCheckBoxes = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _modifierProtectionSaveRegistered = new(StringComparer.OrdinalIgnoreCase);
    private bool _syncingModifierProtectionCheckBoxes;
    private readonly List<CheckBox> _alwaysUseVirtualCursorForRegionShotCheckBoxes = [];
    private bool _alwaysUseVirtualCursorForRegionShotSaveRegistered;
    private bool _syncingAlwaysUseVirtualCursorForRegionShotCheckBoxes;

    // Shots and their templates.
    private ComboBox _shotMonitorCombo = null!;
    private CheckBox _useShotTemplateCheckBox = null!;
    private ComboBox _shotTemplateCombo = null!;
    private TextBox _shotTemplateTextBox = null!;
    private TextBlock _shotTemplateCounterText = null!;
    private CheckBox _useReviewTemplateCheckBox = null!;
    private ComboBox _reviewTemplateCombo = null!;
    private TextBox _reviewTemplateTextBox = null!;
    private TextBlock _reviewTemplateCounterText = null!;
    private int _lastShotTemplateIndex;
    private int _lastReviewTemplateIndex;
    private bool _isEditingShotTemplate;
    private bool _isEditingReviewTemplate;
    private Button historyButton = null!;
    private Button selectDirectoryButton = null!;
    private TextBlock directoryText = null!;

    // Teleprompter.
    private CheckBox? _teleprompterEnabledCheckBox;
    private StackPanel? _teleprompterSettingsPanel;

    // Knowledge base.
    private CheckBox? _knowledgeEnabledCheckBox;
    private CheckBox? _showKnowledgeButtonCheckBox;
    private StackPanel? _knowledgeSettingsPanel;
    private Button? _knowledgeUploadButton;
    private TextBlock? _knowledgeStatusText;
    private TextBlock? _knowledgeTotalSizeText;
    private StackPanel? _knowledgeFilesPanel;
    private bool _knowledgeUploadInProgress;
    private int _remainingKnowledgeRequests;
    private DispatcherTimer? _knowledgeStatusTimer;

    // macOS stealth.
    private TextBox? _stealthAppNameTextBox;
    private Button? _stealthApplyButton;
    private Image? _stealthIconPreviewImage;
    private TextBlock? _stealthIconPreviewPlaceholder;
    private string? _stealthIconPath;
    private Bitmap? _stealthIconPreviewBitmap;

    private sealed partial class HotkeyTextBoxHandlers
    {
        public HotkeyActionConfig action = null!;
        public TextBox gestureText = null!;
        public IReadOnlyList<HotkeyActionConfig> actions = null!;
        public SettingsWindow settingsWindow = null!;
    }

    private sealed partial class TemplateEditorState
    {
        public Button editButton = null!;
        public Button deleteButton = null!;
    }

    /// <summary>
    /// Builds the window from PopulateComponent and looks up its named parts.
    /// </summary>
    private void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            PopulateComponent(null!, this);
        Styles.Add(new StyleInclude(new Uri("avares://Melvalin.Avalonia/")) { Source = new Uri("avares://Melvalin.Avalonia/Views/SettingsWindowStyles.axaml") });

        HeaderBar = this.FindControl<Grid>("HeaderBar")!;
        UiUserIdTextBox = this.FindControl<TextBox>("UiUserIdTextBox")!;
        CloseButton = this.FindControl<Button>("CloseButton")!;
        CancelButton = this.FindControl<Button>("CancelButton")!;
        OkButton = this.FindControl<Button>("OkButton")!;
        NavPanel = this.FindControl<StackPanel>("NavPanel")!;
        ContentHost = this.FindControl<ContentControl>("ContentHost")!;
    }

    private Control BuildGeneralPanel()
    {
        var panel = Section("Общие настройки");
        var window = Vertical();
        AddCheckBox(window, "IsTopMost", "Поверх всех окон", true);
        var taskBar = AddCheckBox(window, "ShowInTaskBar", "Показывать в панели задач", false);
        // The dock is previewed at once; Cancel and Close put back the state read at open.
        taskBar.IsCheckedChanged += (_, _) => MacDockVisibilityPlatform.Apply(taskBar.IsChecked == true);
        if (IsHideInTaskManagerSettingVisible)
            AddCheckBox(window, "HideInTaskManager", "Скрывать в диспетчере задач", false);
        ConfigureQuestionInputLineCheckBox(AddCheckBox(window, "ShowQuestionInputLine", "Показывать строку ввода вопроса", true));
        AddCheckBox(window, "ShowCpuUsage", "Показывать загрузку процессора", false);
        var mouseCursor = AddCheckBox(window, "AutoChangeMouseCursor", "Режим сохранения курсора", false);
        mouseCursor.IsCheckedChanged += async (_, _) =>
        {
            if (mouseCursor.IsChecked == true)
                await ShowMouseCursorProtectionTemplateWarningAsync();
        };
        window.Children.Add(BuildMouseCursorProtectionMirrorFpsPanel(mouseCursor));
        panel.Children.Add(Frame(window));

        panel.Children.Add(BuildAiModelsPanel());
        panel.Children.Add(BuildTelegramPanel());

        _ = LoadAiModelsPanelAsync();
        _ = InitializeTelegramPanelAsync();
        return panel;
    }

    /// <summary>
    /// The advisor and the modifier-key protection: each protection has its checkbox and the
    /// hotkey that toggles it.
    /// </summary>
    private Control BuildHotkeyProtectionPanel()
    {
        var panel = Section(Tr("nav_advisor"));
        AddCheckBox(panel, "AdvisorEnabled", "Включить советника", false);
        AddCombo(panel, "AdvisorMode", "Режим советника:", new[]
        {
            new Option(nameof(AssistantResponseMode.ON_REQUEST), "По запросу"),
            new Option(nameof(AssistantResponseMode.CONTINUOUS), "Автоматически")
        }, nameof(AssistantResponseMode.ON_REQUEST), HotkeyGestureTextBoxWidth);
        panel.Children.Add(SectionTitle(Tr("hotkey_category_key_protection"), 14));
        panel.Children.Add(ModifierProtectionHotkeyHeader());
        var actions = GetHotkeyActions();
        foreach (var binding in ModifierProtectionHotkeys)
            panel.Children.Add(EditableModifierProtectionHotkeyRow(binding, actions));
        WrapContentInFrame(panel);
        return panel;
    }

    private async Task ShowMessageAsync(string title, string message)
    {
        await OwnedDialogHelper.ShowDialogAsync<bool?>(MessageDialogWindow.CreateWithText(T(title), T(message)), this);
    }

    /// <summary>
    /// The mirror frame rate as typed, kept within 1..30; text that is no number gives 20.
    /// </summary>
    private static int NormalizeMouseCursorProtectionMirrorFps(string? text)
        => int.TryParse(text?.Trim(), out var fps) ? Math.Clamp(fps, 1, 30) : 20;

    private static string TrFormat(string key, params object[] args) => Tf(key, args);

    /// <summary>
    /// Hiding from the task manager takes effect only after a restart, so a change of it is
    /// announced before the window closes.
    /// </summary>
    private async Task ShowRestartMessageIfNeededAsync()
    {
        if (_config.GetBool("HideInTaskManager", false) != _initialHideInTaskManager)
            await ShowMessageAsync("Настройки", "Изменения вступят в силу после перезапуска программы.");
    }

    private void UpdateBalanceControlsState()
    {
        _buyMultilangButton.IsEnabled = !_isCheckingPaymentStatus;
    }

    /// <summary>
    /// An active subscription shows its end date and offers a renewal; an ended one says so.
    /// </summary>
    private static void InitializeUi(TextBlock endDateText, Button buyButton, UserSubscriptionResponse subscription)
    {
        var endDate = subscription.EndDate.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        var active = subscription.EndDate > DateTime.UtcNow;
        endDateText.Text = active ? endDate : T("Истекла") + " " + endDate;
        buyButton.Content = active ? T("Продлить") : T("Приобрести");
    }

    private void UpdateBackgroundColorEnabledState(string backgroundKey, (TextBox TextBox, Border Swatch) backgroundText, CheckBox noBackgroundCheckBox)
    {
        var enabled = noBackgroundCheckBox.IsChecked != true;
        backgroundText.TextBox.IsEnabled = enabled;
        backgroundText.Swatch.IsEnabled = enabled;
        backgroundText.Swatch.Opacity = enabled ? 1d : 0.4d;
    }

    private static void UpdateAppearanceColorSwatch(string key, TextBox textBox, Border swatch)
    {
        swatch.Background = TryBrush(textBox.Text, Brushes.Transparent);
    }

    private static void ShowClarificationStatus(TextBlock statusText, string message, bool isError)
        => ShowAiModelHotkeyMessage(statusText, message, isError);

    private void SaveClarificationsToConfig()
        => _config.SetList("AnswerClarifications", _answerClarifications);

    private static HotkeyActionConfig GetOrAddClarificationHotkeyAction(AnswerClarificationModel clarification, List<HotkeyActionConfig> actions)
    {
        var id = AnswerClarificationHotkeyActions.CreateActionId(clarification.Id);
        var action = actions.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
        if (action is null)
        {
            action = new HotkeyActionConfig(id, AnswerClarificationHotkeyActions.Category, string.Empty, string.Empty) { DefaultIndex = actions.Count };
            actions.Add(action);
        }

        action.DisplayName = AnswerClarificationHotkeyActions.CreateDisplayName(clarification.Title);
        return action;
    }

    private static void RemoveClarificationHotkeyAction(AnswerClarificationModel clarification, List<HotkeyActionConfig> actions)
    {
        var id = AnswerClarificationHotkeyActions.CreateActionId(clarification.Id);
        actions.RemoveAll(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Up and down arrows that move a clarification one place, in the order the main window shows
    /// its buttons.
    /// </summary>
    private Control CreateClarificationOrderControl(int index, Panel rows, TextBlock statusText, List<HotkeyActionConfig> hotkeyActions)
    {
        Button Arrow(string text, int target)
        {
            var button = new Button { Content = text, Width = 26, Height = 24, Padding = new Thickness(0), IsEnabled = target >= 0 && target < _answerClarifications.Count };
            button.Click += (_, _) =>
            {
                (_answerClarifications[index], _answerClarifications[target]) = (_answerClarifications[target], _answerClarifications[index]);
                RefreshClarificationRows(rows, statusText, hotkeyActions);
            };
            return button;
        }

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 4,
            Children = { Arrow("↑", index - 1), Arrow("↓", index + 1) }
        };
    }

    private void UpdateTeleprompterEnabled()
    {
        var enabled = _teleprompterEnabledCheckBox?.IsChecked == true;
        if (_teleprompterSettingsPanel != null)
        {
            _teleprompterSettingsPanel.IsEnabled = enabled;
            _teleprompterSettingsPanel.Opacity = enabled ? 1 : 0.5;
        }

        if (!enabled)
            TeleprompterManager.Hide();
    }

    private async Task<string?> CreateSelectorNameAsync(Window owner)
    {
        var name = await ShowInputDialogAsync("Новый шаблон", "Название шаблона:", string.Empty);
        return name?.Trim();
    }

    /// <summary>
    /// Edits a shot template's name and text in a dialog; null when it is cancelled.
    /// </summary>
    private async Task<(string SelectorName, string Text)?> CreateTemplateEditorAsync(Window owner, string title, PromptTemplateModel template)
    {
        var nameBox = new TextBox { Text = template.Name, Width = 300, HorizontalAlignment = HorizontalAlignment.Left };
        var textBox = new TextBox { Text = template.Description, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 200, Width = 460, MaxLength = GetShotTemplateTextMaxLength() };
        var okButton = new Button { Content = Tr("ok"), Width = 80, Height = 26 };
        var cancelButton = new Button { Content = Tr("cancel"), Width = 80, Height = 26, Margin = new Thickness(0, 0, 6, 0) };
        var dialog = new ProtectedWindow
        {
            Title = T(title),
            Width = 500,
            Height = 340,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(14),
                Spacing = 8,
                Children =
                {
                    nameBox,
                    textBox,
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancelButton, okButton } }
                }
            }
        };
        okButton.Click += (_, _) => dialog.Close(true);
        cancelButton.Click += (_, _) => dialog.Close(false);
        var result = await OwnedDialogHelper.ShowDialogAsync<bool?>(dialog, owner);
        return result == true ? (nameBox.Text ?? string.Empty, textBox.Text ?? string.Empty) : null;
    }

    private void RefreshAiModelHotkeyRows(Panel rows, List<HotkeyActionConfig> actions, ComboBox modelCombo, TextBlock statusText)
    {
        UiSafe.Do(rows, () =>
        {
            rows.Children.Clear();
            var number = 1;
            foreach (var action in actions.Where(x => AiModelHotkeyActions.IsActionId(x.Id) && !string.IsNullOrWhiteSpace(GetHotkeyText(x))).ToList())
                AddAiModelHotkeyRow(rows, actions, modelCombo, action, number++, new TextBlock { FontFamily = new FontFamily("Consolas"), VerticalAlignment = VerticalAlignment.Center }, statusText);
            if (number == 1)
                rows.Children.Add(Hint("Горячие клавиши для моделей не назначены"));
        });
    }

    private void ApplyStandardHover(Panel panel)
    {
        var hover = ApplicationThemeService.CreateBrush(ApplicationThemeService.GetPalette(_config.GetString("Theme", "Light")).ButtonHoverBackground, "#20808080");
        panel.Background = Brushes.Transparent;
        panel.PointerEntered += (_, _) => panel.Background = hover;
        panel.PointerExited += (_, _) => panel.Background = Brushes.Transparent;
    }

    /// <summary>
    /// Captures a gesture for the model picked in the dialog; a gesture another action already
    /// has is refused with a message.
    /// </summary>
    private TextBox CreateAiModelHotkeyTextBox(HotkeyActionConfig draftAction, List<HotkeyActionConfig> actions, Func<string> selectedActionId, TextBlock statusText)
    {
        var textBox = new TextBox { Width = 150, Height = 28, TextAlignment = TextAlignment.Center };
        UiSafe.Do(textBox, () => textBox.Watermark = T("Горячая клавиша"));

        void Capture(string gesture, bool mouse, RoutedEventArgs e)
        {
            var id = selectedActionId();
            var others = actions.Where(x => !string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            if (TryFindAiModelHotkeyDuplicate(others, gesture, out var duplicate))
            {
                ShowAiModelHotkeyMessage(statusText, FormatHotkeyDuplicateMessage(gesture, duplicate), true);
                ClearDraftAiModelHotkey(draftAction, textBox);
            }
            else
            {
                draftAction.Gesture = mouse ? string.Empty : gesture;
                draftAction.MouseGesture = mouse ? gesture : string.Empty;
                UiSafe.Do(textBox, () => textBox.Text = gesture);
                ShowAiModelHotkeyMessage(statusText, string.Empty, false);
            }

            e.Handled = true;
        }

        textBox.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key is Key.Back or Key.Delete)
            {
                ClearDraftAiModelHotkey(draftAction, textBox);
                e.Handled = true;
                return;
            }

            var gesture = HotkeyGestureFormatter.Format(e);
            if (!string.IsNullOrWhiteSpace(gesture))
                Capture(gesture, false, e);
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        textBox.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            var gesture = HotkeyGestureFormatter.Format(e, textBox);
            if (!string.IsNullOrWhiteSpace(gesture))
                Capture(gesture, true, e);
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        return textBox;
    }

    /// <summary>
    /// Binds the captured gesture to the picked model: its existing action takes the new gesture,
    /// or a new action is added. The set is saved at once; a failed save undoes the change.
    /// </summary>
    private void AddOrUpdateAiModelHotkey(ComboBox modelCombo, HotkeyActionConfig draftAction, TextBox hotkeyTextBox, List<HotkeyActionConfig> actions, Panel assignedRows, TextBlock statusText)
    {
        if (modelCombo.SelectedItem is not AiModelDto model || string.IsNullOrWhiteSpace(draftAction.Id))
        {
            ShowAiModelHotkeyMessage(statusText, "Выберите модель", true);
            return;
        }

        var gesture = GetHotkeyText(draftAction);
        if (string.IsNullOrWhiteSpace(gesture))
        {
            ShowAiModelHotkeyMessage(statusText, "Нажмите сочетание клавиш", true);
            return;
        }

        var others = actions.Where(x => !string.Equals(x.Id, draftAction.Id, StringComparison.OrdinalIgnoreCase));
        if (TryFindAiModelHotkeyDuplicate(others, gesture, out var duplicate))
        {
            ShowAiModelHotkeyMessage(statusText, FormatHotkeyDuplicateMessage(gesture, duplicate), true);
            return;
        }

        var action = actions.FirstOrDefault(x => string.Equals(x.Id, draftAction.Id, StringComparison.OrdinalIgnoreCase));
        var added = action is null;
        var previous = (action?.Gesture, action?.MouseGesture);
        if (action is null)
        {
            action = new HotkeyActionConfig(draftAction.Id, AiModelHotkeyActions.Category, AiModelHotkeyActions.CreateDisplayName(model.TechnicalName, model.ThinkingLevel), string.Empty) { DefaultIndex = actions.Count };
            actions.Add(action);
        }

        action.Gesture = draftAction.Gesture;
        action.MouseGesture = draftAction.MouseGesture;
        if (!SaveAiModelHotkeyActions(actions, statusText))
        {
            if (added)
                actions.Remove(action);
            else
                (action.Gesture, action.MouseGesture) = (previous.Item1 ?? string.Empty, previous.Item2 ?? string.Empty);
            return;
        }

        ClearDraftAiModelHotkey(draftAction, hotkeyTextBox);
        RefreshAiModelHotkeyRows(assignedRows, actions, modelCombo, statusText);
        ShowAiModelHotkeyMessage(statusText, "Горячая клавиша назначена", false);
    }

    private async Task LoadAiModelsForHotkeyDialogAsync(ComboBox modelCombo, List<HotkeyActionConfig> actions)
    {
        await LoadAiModelsPanelAsync();
        UiSafe.Do(modelCombo, () =>
        {
            var selected = modelCombo.SelectedItem as AiModelDto;
            UpdateAiModelHotkeyModelCombo(modelCombo, actions,
                selected?.TechnicalName ?? _config.GetString("AiModel", "CHAT_GPT_AUTO"),
                selected?.ThinkingLevel ?? _config.GetString("AiModelEffort", string.Empty));
        });
    }
}
