using System;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using ChatWindow.Localization;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// The main window members its other parts call: control wiring, hints, modes, question input,
/// hotkey actions and the cursor-protection mirror.
/// </summary>
public partial class MainWindow
{
    private Button? _screenshotButton;
    private Button? _codeReviewButton;
    private Button? _pasteFromClipboardButton;
    private Button? _miniScreenshotButton;
    private Button? _miniCodeReviewButton;
    private Button? _miniPasteFromClipboardButton;
    private Button? _hoveredAnswerClarificationButton;

    #region Wiring

    private void WireWindowControls()
    {
        Opened += OnWindowOpened;
        SizeChanged += OnWindowSizeChanged;
        PositionChanged += OnWindowPositionChanged;
        ActualThemeVariantChanged += OnRequestedThemeChanged;
        // Tunnel, as a system-wide hook would: arrows and Tab reach hotkeys before focus navigation takes them.
        AddHandler(KeyDownEvent, MainWindowOnKeyDown, RoutingStrategies.Tunnel);
        AddHandler(PointerPressedEvent, MainWindow_OnPointerPressedHideProblemReportHint, RoutingStrategies.Tunnel, handledEventsToo: true);
        Closing += MainWindowOnClosing;
        Closed += (_, _) =>
        {
            DisposeHotkeys();
            _chromeWebSocketService?.Dispose();
            _clickThroughMirrorWindow?.Close();
        };
        HeaderBar.PointerPressed += HeaderBarOnPointerPressed;
        _windowSizeSaveTimer.Tick += WindowSizeSaveTimerOnTick;
        _windowPositionSaveTimer.Tick += WindowPositionSaveTimerOnTick;
        _clickThroughMirrorUpdateTimer.Tick += ClickThroughMirrorUpdateTimer_OnTick;
        _questionInputFocusClearTimer.Tick += (_, _) =>
        {
            _questionInputFocusClearTimer.Stop();
            ClearQuestionInputCapture();
        };

        ShowHistoryButton.Click += (_, _) => ShowAllChatMessages();
        MiniShowHistoryButton.Click += (_, _) => ShowAllChatMessages();
        foreach (var button in GetShowHistoryButtons())
        {
            button.PointerEntered += (_, _) => _popupHintController.Show(ShowHistoryHintPopup, button);
            button.PointerExited += (_, _) => PopupHintController.Hide(ShowHistoryHintPopup);
        }

        AnswerModeHeaderButton.PointerEntered += (_, _) => _popupHintController.Show(AnswerModeHintPopup, AnswerModeHeaderButton);
        AnswerModeHeaderButton.PointerExited += (_, _) => PopupHintController.Hide(AnswerModeHintPopup);
        UpdateButton.PointerEntered += (_, _) => _popupHintController.Show(UpdateHintPopup, UpdateButton);
        UpdateButton.PointerExited += (_, _) => PopupHintController.Hide(UpdateHintPopup);
        ToolTip.SetTip(ClearContextButton, ClearContextHintText);
        ToolTip.SetTip(ClearChatButton, ClearChatHintText);
        ToolTip.SetTip(ScrollToBottomButton, ScrollToBottomHintText);
        ToolTip.SetTip(MiniScreenshotButton, ScreenshotHintText);
        ToolTip.SetTip(MiniCodeReviewButton, CodeReviewHintText);
        ToolTip.SetTip(ToggleAudioSourceButton, AudioSourceHintText);
        ToolTip.SetTip(MiniToggleAudioSourceButton, AudioSourceHintText);

        ToggleStartButton.Template = MainWindowXamlBuilder.CreateTemplate(MainWindowXamlBuilder.BuildStartSessionHoverSurface);
        HeaderTransparencySlider.Template = MainWindowXamlBuilder.CreateTemplate(MainWindowXamlBuilder.BuildSliderTrack);
        foreach (var button in new[] { PrimaryActionButton, KnowledgeActionButton, TranslateActionButton })
            button.Template = MainWindowXamlBuilder.CreateTemplate(MainWindowXamlBuilder.BuildClippedPaddedPresenter);
        foreach (var button in new[] { AnswerHistoryBackButton, AnswerHistoryForwardButton, AnswerHistoryLatestButton })
            button.Template = MainWindowXamlBuilder.CreateTemplate(MainWindowXamlBuilder.BuildMarginPaddedPresenter);

        HeaderTransparencySlider.ValueChanged += (_, _) =>
            HeaderTransparencyValueText.Text = $"{Math.Round(HeaderTransparencySlider.Value * 100)}%";
        HeaderTransparencyValueText.Text = $"{Math.Round(HeaderTransparencySlider.Value * 100)}%";
        SetAnswerModePopupPlacementTarget(GetActiveAnswerModeHeaderButton());
        UpdateAdvisorModeIcons();
        UpdateRestoreIcon();
        WireShotButtons();
        WireHoverButtons();
    }

    /// <summary>
    /// A running session is stopped before the window closes, so its recording and billing end
    /// properly; the close is repeated once the stop is done.
    /// </summary>
    private void MainWindowOnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (AppState.SessionInProgress && !_closingAfterSessionStop && _sessionController != null)
        {
            e.Cancel = true;
            _closingAfterSessionStop = true;
            var controller = _sessionController;
            SafeTask.FireAndForget(async () =>
            {
                await controller.StopAsync(stopMicrophone: true, reason: "Закрытие главного окна");
                UiSafe.Do(this, Close);
            }, "MainWindow.StopSessionBeforeClose");
            return;
        }

        SaveWindowBounds();
    }

    internal void RequestApplicationExit()
    {
        LogHelper.Log("[MainWindow] Application exit requested");
        UiSafe.Do(this, Close);
    }

    private void HeaderBarOnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses on the header's buttons, combo boxes and slider keep their own meaning.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || IsInteractiveDragSource(e.Source))
            return;

        BeginMoveDrag(e);
    }

    private bool IsProtectedWindowDragPoint(Point windowPoint)
    {
        return IsVisualUnderPoint(HeaderBar, windowPoint)
               && !GetAlwaysOpaqueHeaderControls().OfType<Button>().Any(x => x.IsVisible && IsVisualUnderPoint(x, windowPoint))
               && !IsVisualUnderPoint(TemplateComboBox, windowPoint)
               && !IsVisualUnderPoint(MiniTemplateComboBox, windowPoint)
               && !IsVisualUnderPoint(HeaderTransparencySlider, windowPoint);
    }

    private static bool TryGetControlWindowRect(Control control, out Rect rect)
    {
        rect = default;
        if (TopLevel.GetTopLevel(control) is not Visual root || control.TranslatePoint(new Point(0, 0), root) is not { } topLeft)
            return false;

        rect = new Rect(topLeft, control.Bounds.Size);
        return true;
    }

    private void ShowClipboardToast()
    {
        UiSafe.Do(ClipboardToast, ClipboardToast.ShowCopied);
    }

    private void ShowAllChatMessages()
    {
        LogHelper.Log("[UserAction] Show history clicked");
        _chatMessageHandler?.ShowAllMessages(scrollToEndAfter: false);
        UpdateAnswerHistoryButtons();
    }

    /// <summary>
    /// Runs an iterator one step per dispatcher turn.
    /// </summary>
    private static void StartCoroutine(IEnumerator routine)
    {
        void Step()
        {
            if (routine.MoveNext())
                Dispatcher.UIThread.Post(Step, DispatcherPriority.Input);
        }

        Dispatcher.UIThread.Post(Step, DispatcherPriority.Input);
    }

    #endregion

    #region Hints and modes

    private void ShowProblemReportHint()
    {
        _popupHintController.Show(ProblemReportHintPopup, ProblemReportButton);
    }

    private void HideProblemReportHint()
    {
        PopupHintController.Hide(ProblemReportHintPopup);
    }

    private void HideResizeHint()
    {
        UiSafe.Do(ResizeHintText, () => ResizeHintText.IsVisible = false);
    }

    private Task HideResizeHintAsync()
    {
        HideResizeHint();
        return Task.CompletedTask;
    }

    private Button GetActiveAnswerModeHeaderButton()
    {
        return _miniInterfaceMode ? MiniAnswerModeHeaderButton : AnswerModeHeaderButton;
    }

    private void SetAnswerModePopupPlacementTarget(Control target)
    {
        AnswerModePopup.PlacementTarget = target;
        AnswerModeHintPopup.PlacementTarget = target;
    }

    private void SelectTemplateComboBoxes(int selectedIndex)
    {
        _syncingTemplateComboBox = true;
        try
        {
            TemplateComboBox.SelectedIndex = selectedIndex;
            MiniTemplateComboBox.SelectedIndex = selectedIndex;
        }
        finally
        {
            _syncingTemplateComboBox = false;
        }
    }

    /// <summary>
    /// Automatic recognition hands each recognized phrase to the assistant; manual waits for a
    /// press of an answer button.
    /// </summary>
    private void ToggleRecognizeMode()
    {
        if (AppState.SessionInProgress)
            return;

        var auto = AppState.Config.GetString(nameof(RuntimeConfiguration.RecognizeMode), nameof(RecognizeMode.AUTO));
        var next = string.Equals(auto, nameof(RecognizeMode.AUTO), StringComparison.OrdinalIgnoreCase)
            ? RecognizeMode.MANUAL
            : RecognizeMode.AUTO;
        AppState.Config.SetString(nameof(RuntimeConfiguration.RecognizeMode), next.ToString());
        AppState.Config.Save();
        LogHelper.Log($"[UserAction] Recognize mode selected: {next}");
        ReloadRuntimeSettings();
        UpdateRequestModeButtons(next == RecognizeMode.AUTO, next == RecognizeMode.AUTO);
    }

    private void UpdateRequestModeButtons(bool speakerAuto, bool microphoneAuto)
    {
        UiSafe.Do(this, () =>
        {
            SpeakerRequestModeButton.Classes.Set("selected", speakerAuto);
            SpeakerRequestModePopupButton.Classes.Set("selected", speakerAuto);
            MicrophoneRequestModeButton.Classes.Set("selected", !microphoneAuto);
            MicrophoneRequestModePopupButton.Classes.Set("selected", !microphoneAuto);
        });
    }

    /// <summary>
    /// Switches the advisor between answering on request and answering continuously.
    /// </summary>
    private void ToggleAdvisorMode()
    {
        if (AppState.SessionInProgress)
            return;

        var config = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig();
        var next = config.AdvisorEnabled && config.AdvisorMode == AssistantResponseMode.CONTINUOUS
            ? AssistantResponseMode.ON_REQUEST
            : AssistantResponseMode.CONTINUOUS;
        AppState.Config.SetBool(nameof(RuntimeConfiguration.AdvisorEnabled), true);
        AppState.Config.SetString(nameof(RuntimeConfiguration.AdvisorMode), next.ToString());
        AppState.Config.Save();
        LogHelper.Log($"[UserAction] Answer mode selected: {next}");
        ReloadRuntimeSettings();
        UpdateAdvisorModeIcons();
    }

    private void UpdateAdvisorModeIcons()
    {
        var config = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig();
        var automatic = config.AdvisorEnabled && config.AdvisorMode == AssistantResponseMode.CONTINUOUS;
        var data = Geometry.Parse(automatic ? AutomaticAnswersGlyphData : ManualAnswersGlyphData);
        UiSafe.Do(this, () =>
        {
            AnswerModeHeaderIcon.Data = data;
            MiniAnswerModeHeaderIcon.Data = data;
        });
    }

    /// <summary>
    /// The header turns red while the window is not hidden from screen capture, and violet while
    /// the phantom window is on.
    /// </summary>
    private void RefreshInvisibilityDisabledVisualState()
    {
        _invisibilityDisabledVisualState = !ScreenCaptureProtection.IsActive;
        UiSafe.Do(HeaderBar, () =>
        {
            if (_phantomWindowEnabled)
                HeaderBar.Background = ApplicationThemeService.CreateBrush(PhantomWindowHeaderColor);
            else if (_invisibilityDisabledVisualState)
                HeaderBar.Background = ApplicationThemeService.CreateBrush(InvisibilityDisabledHeaderColor);
            else
                HeaderBar.ClearValue(Border.BackgroundProperty);
        });
    }

    private void ApplySubscriptionInfo(UserSubscriptionResponse? subscription)
    {
        var untilPrefix = TranslationManager.GetUiTranslation("until_prefix");
        ResetDateText.Text = AudioBalanceTextFormatter.WithLabel(
            untilPrefix,
            subscription == null ? "--.--.----" : subscription.EndDate.ToLocalTime().ToString("dd.MM.yyyy"));
    }

    private void ResetShotActionState()
    {
        AppState.ScreenShotBySelection = false;
        AppState.ScreenShotByPlugin = false;
        AppState.ScreenShotCodeReview = false;
    }

    /// <summary>
    /// The browser plugin talks to a local socket that runs only while the plugin is enabled.
    /// </summary>
    private void RefreshChromeWebSocketService()
    {
        var enabled = AppState.Config.GetBool(nameof(AppSettingsModel.TextChromePluginEnabled), false);
        if (!enabled)
        {
            _chromeWebSocketService?.Dispose();
            _chromeWebSocketService = null;
            return;
        }

        if (_chromeWebSocketService != null || _chromeWebSocketStarting)
            return;

        _chromeWebSocketStarting = true;
        var service = new ChromeWebSocketService();
        _chromeWebSocketService = service;
        SafeTask.FireAndForget(async () =>
        {
            try
            {
                await service.StartAsync();
            }
            finally
            {
                _chromeWebSocketStarting = false;
            }
        }, "MainWindow.ChromeWebSocketService");
    }

    #endregion

    #region Question input

    private async Task<bool> HandleQuestionInputAsync(bool useKnowledge = false)
    {
        var text = QuestionInputTextBox.Text?.Trim();
        if (!QuestionInputRow.IsVisible || string.IsNullOrEmpty(text))
            return false;

        QuestionInputTextBox.Text = string.Empty;
        ClearQuestionInputCapture();
        await SubmitQuestionInputAsync(text, useKnowledge);
        return true;
    }

    private Task SubmitQuestionInputAsync(string text)
    {
        return SubmitQuestionInputAsync(text, useKnowledge: false);
    }

    /// <summary>
    /// A typed question joins the chat as the interviewer's phrase and is answered at once.
    /// </summary>
    private async Task SubmitQuestionInputAsync(string text, bool useKnowledge)
    {
        if (!CanSubmitManualQuestionInput() || string.IsNullOrWhiteSpace(text))
            return;

        LogHelper.Log($"[UserAction] Question submitted. length={text.Length}, useKnowledge={useKnowledge}");
        var limited = _questionMaxLength > 0 && text.Length > _questionMaxLength ? text[.._questionMaxLength] : text;
        UiSafe.Do(this, () => _chatMessageHandler!.AddMessageToChat(limited, ChatRole.INTERVIEWER, manualRequest: true));
        await _chatMessageHandler!.ProcessAnswerAsync(manualRequest: true, useKnowledge: useKnowledge ? true : null);
    }

    private void QuestionInputTextBoxOnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
        {
            e.Handled = true;
            SafeTask.FireAndForget(() => HandleQuestionInputAsync(), "MainWindow.QuestionInputEnter");
            return;
        }

        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            ClearQuestionInputCapture();
        }
    }

    private void QuestionInputTextBoxOnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var now = DateTime.UtcNow;
        var point = e.GetPosition(this);
        _questionInputFocusClearTimer.Stop();
        _questionInputFocusClearPendingAfterOutsideClick = false;
        _lastQuestionInputClickAtUtc = now;
        _lastQuestionInputClickWindowPoint = point;
        _lastQuestionInputClickPoint = this.PointToScreen(point);
        ActivateQuestionInputCapture();
    }

    /// <summary>
    /// Typing in the question line needs the window to take keyboard focus, which the
    /// non-activating window otherwise refuses.
    /// </summary>
    private void ActivateQuestionInputCapture()
    {
        SetQuestionInputCaptureActive(true, true);
    }

    private void ClearQuestionInputCapture()
    {
        SetQuestionInputCaptureActive(false, false);
    }

    private void SetQuestionInputCaptureActive(bool active, bool focus)
    {
        if (_questionInputCaptureActive == active && !focus)
            return;

        _questionInputCaptureActive = active;
        UiSafe.Do(QuestionInputTextBox, () =>
        {
            QuestionInputCard.Classes.Set("capturing", active);
            if (active)
            {
                NonActivatingWindowHelper.AllowActivation(this, !ShowInTaskbar);
                NonActivatingWindowHelper.ActivateWindow(this);
                if (focus)
                    FocusQuestionInputTextBox();
                return;
            }

            _questionInputSelectionAnchor = null;
            if (QuestionInputTextBox.IsFocused)
                RestoreQuestionInputWithoutFocus();
            NonActivatingWindowHelper.Apply(this, !ShowInTaskbar);
        });
    }

    private void SelectFocusedQuestionInputIfPendingSingleFocusClear()
    {
        if (!_questionInputFocusClearPendingOnMouseUp)
            return;

        _questionInputFocusClearPendingOnMouseUp = false;
        QuestionInputTextBox.SelectAll();
    }

    private void ConsumePrimaryMouseClickForAppAction()
    {
        _questionInputFocusClearPendingOnMouseUp = false;
        _questionInputFocusClearPendingAfterOutsideClick = false;
        _questionInputFocusClearTimer.Stop();
    }

    private void UpdateShortcutTracking()
    {
        _questionInputSelectionAnchor = QuestionInputTextBox.SelectionStart == QuestionInputTextBox.SelectionEnd
            ? null
            : QuestionInputTextBox.SelectionStart;
    }

    private bool IsScreenPointInsideQuestionInput(PixelPoint screenPoint)
    {
        if (!QuestionInputRow.IsVisible || !QuestionInputTextBox.IsVisible)
            return false;

        return IsVisualUnderPoint(QuestionInputTextBox, this.PointToClient(screenPoint));
    }

    private void HandleProtectedMouseDownForQuestionInput(int x, int y)
    {
        HandleProtectedMouseDownForQuestionInput(this.PointToClient(new PixelPoint(x, y)));
    }

    /// <summary>
    /// A press outside the question line ends its keyboard capture once the button is released,
    /// unless the press turned out to be a drag of the window.
    /// </summary>
    private void HandleProtectedMouseDownForQuestionInput(Point windowPoint)
    {
        if (!_questionInputCaptureActive)
            return;

        if (IsVisualUnderPoint(QuestionInputTextBox, windowPoint))
        {
            _questionInputFocusClearPendingOnMouseUp = false;
            return;
        }

        _questionInputFocusClearPendingOnMouseUp = true;
        _questionInputWindowMovedAfterPendingFocusClear = false;
        _questionInputFocusClearStartPosition = Position;
    }

    private void HandleProtectedLeftMouseUpForQuestionInput(int x, int y)
    {
        HandleProtectedLeftMouseUpForQuestionInput(this.PointToClient(new PixelPoint(x, y)));
    }

    private void HandleProtectedLeftMouseUpForQuestionInput(Point windowPoint)
    {
        if (!_questionInputFocusClearPendingOnMouseUp)
            return;

        _questionInputFocusClearPendingOnMouseUp = false;
        if (_questionInputWindowMovedAfterPendingFocusClear || Position != _questionInputFocusClearStartPosition)
            return;

        _questionInputFocusClearTimer.Stop();
        _questionInputFocusClearTimer.Start();
    }

    private void HandleGlobalMouseDownForQuestionInput(int x, int y)
    {
        UiSafe.Do(this, () =>
        {
            var windowPoint = this.PointToClient(new PixelPoint(x, y));
            if (!new Rect(Bounds.Size).Contains(windowPoint))
            {
                _questionInputFocusClearPendingAfterOutsideClick = _questionInputCaptureActive;
                return;
            }

            HandleProtectedMouseDownForQuestionInput(windowPoint);
        });
    }

    private void HandleGlobalLeftMouseUpForQuestionInput(int x, int y)
    {
        UiSafe.Do(this, () =>
        {
            if (_questionInputFocusClearPendingAfterOutsideClick)
            {
                _questionInputFocusClearPendingAfterOutsideClick = false;
                ClearQuestionInputCapture();
                return;
            }

            HandleProtectedLeftMouseUpForQuestionInput(x, y);
        });
    }

    /// <summary>
    /// Keys caught system-wide (Windows virtual-key codes) while the question line captures the
    /// keyboard; returns true for the keys it edits with.
    /// </summary>
    private bool TryHandleQuestionInputGlobalKey(int virtualKey)
    {
        if (!_questionInputCaptureActive)
            return false;

        return UiSafe.Do(this, () =>
        {
            var text = QuestionInputTextBox.Text ?? string.Empty;
            var caret = Math.Clamp(QuestionInputTextBox.CaretIndex, 0, text.Length);
            switch (virtualKey)
            {
                case VkEnter:
                    SafeTask.FireAndForget(() => HandleQuestionInputAsync(), "MainWindow.QuestionInputGlobalEnter");
                    return true;
                case VkEscape:
                    ClearQuestionInputCapture();
                    return true;
                case VkBack when caret > 0:
                    QuestionInputTextBox.Text = text.Remove(caret - 1, 1);
                    QuestionInputTextBox.CaretIndex = caret - 1;
                    return true;
                case VkDelete when caret < text.Length:
                    QuestionInputTextBox.Text = text.Remove(caret, 1);
                    QuestionInputTextBox.CaretIndex = caret;
                    return true;
                case VkLeft:
                    QuestionInputTextBox.CaretIndex = Math.Max(0, caret - 1);
                    return true;
                case VkRight:
                    QuestionInputTextBox.CaretIndex = Math.Min(text.Length, caret + 1);
                    return true;
                case VkHome:
                    QuestionInputTextBox.CaretIndex = 0;
                    return true;
                case VkEnd:
                    QuestionInputTextBox.CaretIndex = text.Length;
                    return true;
                case VkA:
                case VkC:
                case VkV:
                case VkX:
                case VkBack:
                case VkDelete:
                    return false;
                default:
                    return false;
            }
        }, () => false);
    }

    #endregion

    #region Hotkeys

    private async Task ExecuteHotkeyActionAsync(string actionId)
    {
        await UiSafe.RunOnUiAsync(async () =>
        {
            switch (actionId)
            {
                case "ToggleSession":
                    _sessionController?.HandleToggleStart(ToggleStartButton, new RoutedEventArgs(Button.ClickEvent));
                    break;
                case "GetAnswer":
                    await PrimaryActionButtonOnClick();
                    break;
                case "GetAnswerWithKnowledge":
                    await KnowledgeActionButtonOnClick();
                    break;
                case "TranslateLastMessage":
                    await TranslateActionButtonOnClick();
                    break;
                case "Screenshot":
                    await RunHotkeyShotActionAsync(false, false, false, false);
                    break;
                case "ScreenshotBySelection":
                    await RunHotkeyShotActionAsync(true, false, false, false);
                    break;
                case "CodeReview":
                    await RunHotkeyShotActionAsync(false, false, true, false);
                    break;
                case "AddMultishot":
                    await RunHotkeyShotActionAsync(false, false, false, true);
                    break;
                case "BrowserText":
                    await RunHotkeyShotActionAsync(false, true, false, false);
                    break;
                case "BrowserCodeReview":
                    await RunHotkeyShotActionAsync(false, true, true, false);
                    break;
                case "ClearContext":
                    ClearContextAndMultiShotBuffer();
                    break;
                case "ClearChat":
                    ResetChatAndMultiShotBuffer();
                    break;
                case "ScrollToBottom":
                    _chatMessageHandler?.ScrollToEnd();
                    break;
                case "ToggleAudioSource":
                    if (_audioSourceToggleController != null)
                        await _audioSourceToggleController.HandleClickAsync();
                    break;
                case "ToggleAiResponseMode":
                    ToggleAiResponseMode();
                    break;
                case "SwitchTab":
                    SwitchToNotesTab();
                    break;
                case "ToggleMouseCursorProtection":
                    ApplyMouseCursorProtection(!_mouseCursorProtectionEnabled);
                    break;
                case "MoveWindowLeft":
                    Position += new PixelPoint(-HotkeyWindowStep, 0);
                    break;
                case "MoveWindowRight":
                    Position += new PixelPoint(HotkeyWindowStep, 0);
                    break;
                case "MoveWindowUp":
                    Position += new PixelPoint(0, -HotkeyWindowStep);
                    break;
                case "MoveWindowDown":
                    Position += new PixelPoint(0, HotkeyWindowStep);
                    break;
                default:
                    if (actionId.StartsWith(AnswerClarificationHotkeyActions.ActionIdPrefix, StringComparison.OrdinalIgnoreCase))
                        await RunAnswerClarificationHotkeyAsync(actionId[AnswerClarificationHotkeyActions.ActionIdPrefix.Length..]);
                    else if (AiModelHotkeyActions.TryGetSelection(actionId, out var selection))
                        SelectAiModel(selection);
                    else if (SettingsWindow.ModifierProtectionHotkeys.FirstOrDefault(x => string.Equals(x.HotkeyActionId, actionId, StringComparison.OrdinalIgnoreCase)) is { } protection)
                        ToggleModifierProtection(protection.ConfigKey);
                    else
                        LogHelper.Log("[Hotkeys] Unknown hotkey action: " + actionId);
                    break;
            }
        });
    }

    /// <summary>
    /// An AI-model hotkey chooses its model and effort for answers, as the settings' model choice
    /// does, and tells so when the model-change notice is on.
    /// </summary>
    private void SelectAiModel(AiModelHotkeySelection selection)
    {
        AppState.Config.SetString(nameof(RuntimeConfiguration.AiModel), selection.AiModel);
        AppState.Config.SetString(nameof(RuntimeConfiguration.AiModelEffort), selection.AiModelEffort);
        AppState.Config.Save();
        LogHelper.Log($"[UserAction] AI model selected by hotkey: {selection.AiModel} {selection.AiModelEffort}");
        ReloadRuntimeSettings();
        if (AppState.Config.GetBool("ShowAnswerModelChangeToast", false))
            UiSafe.Do(ClipboardToast, () => ClipboardToast.ShowModelChanged(selection.AiModel, selection.AiModelEffort));
    }

    private void ToggleModifierProtection(string configKey)
    {
        var blocked = !AppState.Config.GetBool(configKey, false);
        AppState.Config.SetBool(configKey, blocked);
        AppState.Config.Save();
        LogHelper.Log($"[UserAction] Key protection toggled by hotkey: {configKey}={blocked}");
    }

    #endregion

    #region Cursor protection mirror

    /// <summary>
    /// While protected, the real window is parked off-screen and a picture of it stands in its
    /// place, so the pointer never touches the real window.
    /// </summary>
    private void ShowOrUpdateClickThroughMirrorWindow(bool activate)
    {
        if (!_mouseCursorProtectionEnabled)
            return;

        _clickThroughMirrorWindow ??= new RenderTargetBitmapMirrorWindow(this);
        var position = _cursorProtectionMirrorStartPosition ?? Position;
        _clickThroughMirrorWindow.UpdateFromSource(position);
        if (!_clickThroughMirrorWindow.IsVisible)
            _clickThroughMirrorWindow.Show();
        if (activate)
            _clickThroughMirrorWindow.Activate();
    }

    private void ScheduleClickThroughMirrorWindowUpdate()
    {
        if (_clickThroughMirrorWindow == null)
            return;

        _clickThroughMirrorUpdateTimer.Stop();
        _clickThroughMirrorUpdateTimer.Start();
    }

    private void UpdateClickThroughMirrorWindowBounds()
    {
        if (_clickThroughMirrorWindow is not { IsVisible: true })
            return;

        _clickThroughMirrorWindow.UpdateFromSource(_cursorProtectionMirrorStartPosition ?? Position);
    }

    private void DisposeClickThroughMirrorWindowIfUnused()
    {
        if (_mouseCursorProtectionEnabled || _clickThroughMirrorWindow == null)
            return;

        _clickThroughMirrorWindow.Close();
        _clickThroughMirrorWindow = null;
    }

    private void ParkSourceWindowForCursorProtection()
    {
        if (!OperatingSystem.IsWindows() || _sourceWindowParkedForCursorProtection)
            return;

        _sourceWindowPositionBeforeCursorProtection = Position;
        _cursorProtectionMirrorStartPosition = Position;
        _sourceWindowParkedForCursorProtection = true;
        Position = new PixelPoint(CursorProtectionHiddenWindowCoordinate, CursorProtectionHiddenWindowCoordinate);
    }

    private void RestoreSourceWindowFromCursorProtection()
    {
        if (!_sourceWindowParkedForCursorProtection)
            return;

        _sourceWindowParkedForCursorProtection = false;
        if (_sourceWindowPositionBeforeCursorProtection is { } position)
            Position = position;
        _sourceWindowPositionBeforeCursorProtection = null;
        _cursorProtectionMirrorStartPosition = null;
    }

    #endregion

    private static partial class MainWindowXamlBuilder
    {
        public static IControlTemplate CreateTemplate(Func<IServiceProvider, object> build)
        {
            return CreateTemplate(null!, build);
        }
    }
}
