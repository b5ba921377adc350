/*
 * Builds and wires the main window's session pipeline and the handlers around it.
 * InitializeSessionPipeline creates the template provider, chat handler, answer processor,
 * screenshot service, speech-to-text and recognition services, and session controller, then hooks
 * window callbacks to the controller's Started, StartedError and Stopped events. Shot buttons send
 * left clicks to screenshot or clipboard processing and, when multishot is enabled, right clicks
 * to adding a capture. The main and mini template combo boxes share one list and are kept in step
 * under a sync flag. The answer buttons choose between typed input, manual multilang recognition
 * and an answer from the current chat. The notes-editing helpers lift cursor protection and
 * non-activation and set restore flags that the matching Restore methods clear.
 */
using System;
using System.Windows.Input;
using System.Text.Json;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls.Documents;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Markup.Xaml;
using AvaloniaEdit;
using AvaloniaEdit.Highlighting.Xshd;
using System.Net.Http;
using System.Threading.Tasks;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Recognize;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using System.Collections.Generic;
using System.Linq;
using Avalonia.VisualTree;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using CSharpMath.Avalonia;
using Const = Melvalin.Avalonia.Const;
using ChatWindow.Localization;
using System.Text.Json.Serialization;
using LiveMarkdown.Avalonia;

namespace Melvalin.Avalonia.Views;

public partial class MainWindow
{
    #region Window Modes

    /// <summary>
    /// Does nothing while protection is off, so the restore flag is set only when this method
    /// really turned protection off. RestoreMouseCursorProtectionAfterNotes therefore re-enables
    /// protection only in that case.
    /// </summary>
    private void DisableMouseCursorProtectionForNotesEditing()
    {
        if (!_mouseCursorProtectionEnabled)
            return;

        // The flag is set before protection is switched off, so the later restore knows this call
        // caused the change.
        _restoreMouseCursorProtectionAfterNotes = true;
        ApplyMouseCursorProtection(false);
    }

    /// <summary>
    /// Records that non-activating mode must come back later, then lets the window take focus. The
    /// flag stays set until RestoreMainWindowNonActivationAfterNotes clears it. !ShowInTaskbar is
    /// passed to the helper as it is, here and on restore.
    /// </summary>
    private void AllowMainWindowActivationForNotesEditing()
    {
        if (!_restoreNonActivatingAfterNotes)
            _restoreNonActivatingAfterNotes = true;

        NonActivatingWindowHelper.AllowActivation(this, !ShowInTaskbar);
    }

    /// <summary>
    /// Activation is allowed first, because a non-activating window would otherwise refuse the
    /// ActivateWindow call that follows.
    /// </summary>
    private void ActivateMainWindowForNotesEditing()
    {
        AllowMainWindowActivationForNotesEditing();
        NonActivatingWindowHelper.ActivateWindow(this);
    }

    /// <summary>
    /// Returns unless the allow path ran. Each allow is therefore matched by at most one
    /// reapplication of non-activating mode.
    /// </summary>
    private void RestoreMainWindowNonActivationAfterNotes()
    {
        if (!_restoreNonActivatingAfterNotes)
            return;

        // The flag is cleared before Apply, so a second restore call returns early even if Apply
        // fails.
        _restoreNonActivatingAfterNotes = false;
        NonActivatingWindowHelper.Apply(this, !ShowInTaskbar);
    }

    /// <summary>
    /// Same one-shot pattern as the non-activation restore. Protection is turned back on only if
    /// DisableMouseCursorProtectionForNotesEditing turned it off.
    /// </summary>
    private void RestoreMouseCursorProtectionAfterNotes()
    {
        if (!_restoreMouseCursorProtectionAfterNotes)
            return;

        _restoreMouseCursorProtectionAfterNotes = false;
        ApplyMouseCursorProtection(true);
    }

    /// <summary>
    /// Shows the restore geometry while _windowBoundsMaximizer reports the window as expanded, and
    /// the maximize geometry otherwise. The resize controls are refreshed outside the UiSafe
    /// wrapper, so they update even when the icon step does not run.
    /// </summary>
    private void UpdateRestoreIcon()
    {
        UiSafe.Do(RestoreIconPath, () =>
        {
            RestoreIconPath.Data = Geometry.Parse(_windowBoundsMaximizer.IsExpanded
                ? WindowRestoreIconData
                : WindowMaximizeIconData);
        });
        UpdateResizeControlsState();
    }

    #endregion

    #region Main Session Pipeline

    /// <summary>
    /// Without a screenshot service no button is wired, and the cached button fields keep their
    /// previous values. WireHoverButtons later registers whatever those fields hold.
    /// </summary>
    private void WireShotButtons()
    {
        if (_screenShotService == null)
        {
            return;
        }

        // The buttons are cached in fields so WireHoverButtons registers the same instances that
        // get click handlers here.
        _screenshotButton = ScreenshotButton;
        _codeReviewButton = CodeReviewButton;
        _pasteFromClipboardButton = PasteFromClipboardButton;
        _miniScreenshotButton = MiniScreenshotButton;
        _miniCodeReviewButton = MiniCodeReviewButton;
        _miniPasteFromClipboardButton = MiniPasteFromClipboardButton;

        // The full and mini toolbars each carry the same three roles: plain screenshot, code
        // review (reviewCode true) and clipboard paste.
        WireShotButton(_screenshotButton, reviewCode: false, pasteFromClipboard: false);
        WireShotButton(_codeReviewButton, reviewCode: true, pasteFromClipboard: false);
        WireShotButton(_pasteFromClipboardButton, reviewCode: false, pasteFromClipboard: true);
        WireShotButton(_miniScreenshotButton, reviewCode: false, pasteFromClipboard: false);
        WireShotButton(_miniCodeReviewButton, reviewCode: true, pasteFromClipboard: false);
        WireShotButton(_miniPasteFromClipboardButton, reviewCode: false, pasteFromClipboard: true);
    }

    /// <summary>
    /// Handlers are added with += and AddHandler, not replaced, so wiring the same button twice
    /// would run each action twice per click.
    /// </summary>
    private void WireShotButton(Button? button, bool reviewCode, bool pasteFromClipboard)
    {
        if (button == null || _screenShotService == null)
        {
            return;
        }

        // WHAT: Regular left click is a normal screenshot trigger.
        button.Click += async (_, _) =>
        {
            HideResizeHint();
            // The clipboard path ignores AppState.ScreenShotBySelection. reviewCode appears only
            // in its log line and is not passed to ProcessClipboardAsync.
            if (pasteFromClipboard)
            {
                LogHelper.Log($"[UserAction] Paste screenshot from clipboard clicked. reviewCode={reviewCode}");
                await _screenShotService.ProcessClipboardAsync(button);
                return;
            }

            LogHelper.Log($"[UserAction] Screenshot button clicked. " +
                          $"bySelection={AppState.ScreenShotBySelection}, reviewCode={reviewCode}");
            // Selection mode is read from AppState at click time, so a setting change affects the
            // next click without rewiring.
            await _screenShotService.ProcessScreenShot(button, AppState.ScreenShotBySelection, reviewCode);
        };

        // Clipboard buttons never get the right-click handler, so right-clicking them adds no
        // multishot capture.
        if (MultiShotFeatureAvailability.IsEnabled && !pasteFromClipboard)
        {
            // WHAT: When multishot is available, right click is reserved only for adding a capture.
            // WHY: Plain Avalonia Button would otherwise keep the pressed visual state on right-down and release first.
            button.AddHandler(
                InputElement.PointerPressedEvent,
                async (_, e) => await HandleShotRightClickAsync(e, button, reviewCode),
                RoutingStrategies.Tunnel);
        }
    }

    /// <summary>
    /// This runs in the tunnel phase for every pointer press on the button. It acts only on presses
    /// with the right button down, and left presses pass on to the normal Click handler.
    /// </summary>
    private async Task HandleShotRightClickAsync(
        PointerPressedEventArgs e,
        Button button,
        bool reviewCode)
    {
        if (_screenShotService == null)
        {
            return;
        }

        if (!e.GetCurrentPoint(button).Properties.IsRightButtonPressed)
        {
            return;
        }

        // The event is marked handled before the await, so the button never sees the right press
        // and does not enter its pressed state.
        e.Handled = true;
        HideResizeHint();
        LogHelper.Log($"[UserAction] Add multishot by right click. reviewCode={reviewCode}");
        await _screenShotService.AddMultishotCaptureAsync(button, reviewCode);
    }
    
    /// <summary>
    /// With no hover controller nothing is registered. Answer buttons and shot buttons are
    /// registered through separate methods, so ApplyHoverSettings can switch each group on its own.
    /// </summary>
    private void WireHoverButtons()
    {
        _hoverActionController?.RegisterAnswerButton(PrimaryActionButton);
        _hoverActionController?.RegisterAnswerButton(KnowledgeActionButton);
        _hoverActionController?.RegisterAnswerButton(TranslateActionButton);
        _hoverActionController?.RegisterAnswerButton(ScrollToBottomButton);

        _hoverActionController?.RegisterShotButton(_screenshotButton);
        _hoverActionController?.RegisterShotButton(_codeReviewButton);
        _hoverActionController?.RegisterShotButton(_pasteFromClipboardButton);
        _hoverActionController?.RegisterShotButton(_miniScreenshotButton);
        _hoverActionController?.RegisterShotButton(_miniCodeReviewButton);
        _hoverActionController?.RegisterShotButton(_miniPasteFromClipboardButton);
    }

    /// <summary>
    /// The buffer is cleared first so its count can go into the context-cleared message. Example: 2
    /// images gives the base text followed by the multishot sentence with 2.
    /// </summary>
    private void ClearContextAndMultiShotBuffer()
    {
        var clearedImages = ClearAccumulatedMultiShotImages();
        LogHelper.Log("[UserAction] Clear context clicked. clearedImages=" + clearedImages);
        _chatMessageHandler?.ClearContext(BuildContextClearedMessage(clearedImages));
    }

    /// <summary>
    /// Unlike the context clear, a full reset shows the multishot count as a separate system
    /// message after Reset, and only when at least one image was removed.
    /// </summary>
    private void ResetChatAndMultiShotBuffer()
    {
        var clearedImages = ClearAccumulatedMultiShotImages();
        LogHelper.Log("[UserAction] Clear chat clicked. clearedImages=" + clearedImages);
        _chatMessageHandler?.Reset();
        ShowMultiShotBufferClearedMessage(clearedImages);
    }

    private int ClearAccumulatedMultiShotImages()
    {
        // Returns 0 when no screenshot service exists, which suppresses the extra messages
        // downstream.
        return _screenShotService?.ClearAccumulatedMultiShotImages() ?? 0;
    }

    private void ShowMultiShotBufferClearedMessage(int clearedImageCount)
    {
        if (clearedImageCount <= 0)
        {
            return;
        }

        _chatMessageHandler?.ShowSystemMessage(
            BuildMultiShotBufferClearedMessage(clearedImageCount),
            SystemMessageType.MultiShotStatus);
    }

    /// <summary>
    /// With 0 images only Const.CONTEXT_CLEARED_MESSAGE is returned. With 3, a space and the
    /// multishot sentence reporting 3 are appended.
    /// </summary>
    private static string BuildContextClearedMessage(int clearedImageCount)
    {
        var baseMessage = Const.CONTEXT_CLEARED_MESSAGE;
        return clearedImageCount > 0
            ? baseMessage + " " + BuildMultiShotBufferClearedMessage(clearedImageCount)
            : baseMessage;
    }

    private static string BuildMultiShotBufferClearedMessage(int clearedImageCount)
    {
        return $"Буфер мультишотов очищен. Удалено изображений: {clearedImageCount}.";
    }

    private void ApplyHoverSettings(bool answerEnabled, bool shotEnabled)
    {
        _hoverActionController?.ApplySettings(answerEnabled, shotEnabled);
    }

    /// <summary>
    /// Order matters. The chat handler must exist before the answer processor, and the processor
    /// before the screenshot service and session controller. The recognize service is built after
    /// the controller, which it receives, and is then passed back via SetRecognizeService because
    /// each needs the other.
    /// </summary>
    private void InitializeSessionPipeline()
    {
        var config = AppState.ReloadRuntimeConfig();
        ApplyCpuUsageIndicator(config);

        _templateProvider = new RuntimeTemplateProvider(config);
        _chatMessageHandler = new AvaloniaChatMessageHandler(
            MessagesPanel,
            ChatScrollViewer,
            config,
            ShowClipboardToast);
        // Answer paging changes in the chat refresh the history buttons; the final
        // UpdateAnswerHistoryButtons call sets their initial state.
        _chatMessageHandler.AnswerPageNavigationChanged += UpdateAnswerHistoryButtons;
        _answerProcessor = new AnswerProcessor(_chatMessageHandler, _templateProvider);
        // The processor and screenshot service are also published on AppState for code that
        // reaches them without a window reference.
        AppState.AnswerProcessor = _answerProcessor;
        _chatMessageHandler.SetAnswerProcessor(_answerProcessor);
        _screenShotService = new ScreenShotService(this, _answerProcessor, _chatMessageHandler);
        AppState.ScreenShotService = _screenShotService;

        AnswerRequestRestService.InitializeCustomApiClients();

        _sttRestService = new SttRestService();
        var recordingStatusController = new RecordingStatusController(
            RecordingStatusPanel,
            RecordingSecondsTextBlock);
        recordingStatusController.AddView(
            MiniRecordingStatusPanel,
            MiniRecordingSecondsTextBlock);
        _recordingStatusController = recordingStatusController;
        // Status text from the chat handler goes to the same controller that drives both the main
        // and the mini recording views.
        _chatMessageHandler.SetRecordingStatusUpdater(text => recordingStatusController.ShowRecordingStatus(text));
        _sessionController = new SessionController(
            _answerProcessor,
            _chatMessageHandler,
            _templateProvider,
            ToggleStartButton,
            ToggleStartIndicator,
            PrimaryActionButton,
            recordingStatusController,
            ResizeHintText);
        _sessionController.AddStartView(
            MiniToggleStartButton,
            MiniToggleStartIcon,
            ignoreEnabledState: true);
        // The lambda reads _recognizeService lazily, because the field is assigned only further
        // down.
        _audioSourceToggleController = new AudioSourceToggleController(
            ToggleAudioSourceButton,
            () => _recognizeService);
        _audioSourceToggleController.AddButton(MiniToggleAudioSourceButton);
        _audioBalanceUpdater = new AudioBalanceUpdater(BalanceText, AppState.UserId);
        // A zero balance stops the session without stopping the microphone; see
        // StopSessionOnZeroBalance.
        _audioBalanceUpdater.OnZeroBalance += StopSessionOnZeroBalance;
        // Handlers run in subscription order. Only Started launches the balance updater and
        // waveform. StartedError and Stopped both refresh the controls and hide the waveform, and
        // only Stopped also refreshes the audio source button and stops the balance updater.
        _sessionController.Started += HideResizeHintAsync;
        _sessionController.Started += StartSessionAudioWaveformAsync;
        _sessionController.Started += RefreshAudioSourceButtonAsync;
        _sessionController.Started += RefreshSessionControlsAsync;
        _sessionController.Started += StartAudioBalanceUpdaterAsync;
        _sessionController.StartedError += RefreshSessionControlsAsync;
        _sessionController.StartedError += StopSessionAudioWaveformAsync;
        _sessionController.Stopped += RefreshAudioSourceButtonAsync;
        _sessionController.Stopped += RefreshSessionControlsAsync;
        _sessionController.Stopped += StopSessionAudioWaveformAsync;
        _sessionController.Stopped += StopAudioBalanceUpdaterAsync;
        // The recognizer gets show and hide callbacks for recording status and uses
        // ProcessAnswerWithoutUpdatingTime as its answer callback.
        _recognizeService = new RecognizeService(
            _chatMessageHandler,
            _templateProvider,
            text => recordingStatusController.ShowRecordingStatus(text),
            () => recordingStatusController.HideRecordingStatus(),
            ProcessAnswerWithoutUpdatingTime,
            _sessionController);
        // Audio levels flow straight into the waveform control; they are only drawn while the
        // panel has been started.
        _recognizeService.AudioLevelAvailable += SessionAudioWaveform.PushLevel;
        _sessionController.SetRecognizeService(_recognizeService);

        FillTemplateComboBox(config);
        ApplyCpuUsageIndicator(config);
        ApplyAnswerClarifications(config);
        ApplyActionButtons(_currentVisualSettings, _currentLanguage);
        UpdateAnswerHistoryButtons();
    }

    /// <summary>
    /// Pushes freshly loaded settings into the existing services instead of rebuilding them, then
    /// re-applies every config-driven part of the UI. The custom API clients are rebuilt last.
    /// </summary>
    private void ReloadRuntimeSettings()
    {
        var config = AppState.ReloadRuntimeConfig();
        _templateProvider?.UpdateConfig(config);
        _chatMessageHandler?.UpdateConfig(config);
        _audioSourceToggleController?.RefreshFromConfig();
        FillTemplateComboBox(config);
        UpdateAiResponseModeButton();
        ApplyCpuUsageIndicator(config);
        ApplyAudioEqualizerVisibility(config);
        ApplyServerConfigFromGlobal();
        ApplyAnswerClarifications(config);
        ApplyActionButtons(_currentVisualSettings, _currentLanguage);
        UpdateAnswerHistoryButtons();
        AnswerRequestRestService.InitializeCustomApiClients();
    }

    private void ApplyCpuUsageIndicator(RuntimeConfiguration config)
    {
        _cpuUsageHeaderIndicator?.SetEnabled(config.ShowCpuUsage);
    }

    /// <summary>
    /// Returns a completed task only so it matches the session controller's async event signature.
    /// </summary>
    private Task RefreshAudioSourceButtonAsync()
    {
        _audioSourceToggleController?.RefreshFromConfig();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Falls back to a fresh load when no runtime config is cached yet.
    /// </summary>
    private Task StartSessionAudioWaveformAsync()
    {
        var settings = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig();
        ApplyAudioEqualizerVisibility(settings);
        return Task.CompletedTask;
    }

    private void ApplyAudioEqualizerVisibility(RuntimeConfiguration config)
    {
        // WHAT: активна только во время текущей сессии и только вместе с ShowAudioEqualizer.
        var shouldShow = AppState.SessionInProgress && config.ShowAudioEqualizer;
        // On the show path, Start runs only on the switch from hidden to visible, so repeated
        // calls do not restart the waveform. The hide path always stops and hides.
        UiSafe.Do(SessionAudioWaveformPanel, () =>
        {
            if (shouldShow)
            {
                if (!SessionAudioWaveformPanel.IsVisible)
                {
                    SessionAudioWaveform.Start();
                    SessionAudioWaveformPanel.IsVisible = true;
                }

                return;
            }

            SessionAudioWaveform.Stop();
            SessionAudioWaveformPanel.IsVisible = false;
        });
    }

    private Task StopSessionAudioWaveformAsync()
    {
        UiSafe.Do(SessionAudioWaveformPanel, () =>
        {
            SessionAudioWaveform.Stop();
            SessionAudioWaveformPanel.IsVisible = false;
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// The updater runs only for STT models billed by balance. After ConfigureAwait(false) the rest
    /// of the method may continue off the UI thread.
    /// </summary>
    private async Task StartAudioBalanceUpdaterAsync()
    {
        var settings = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig();
        if (_audioBalanceUpdater == null || !SttModelUtils.IsSttModelByBalance(settings.SttModel))
            return;

        await _audioBalanceUpdater.StartAsync().ConfigureAwait(false);
    }

    private async Task StopAudioBalanceUpdaterAsync()
    {
        if (_audioBalanceUpdater != null)
            await _audioBalanceUpdater.StopAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The controller is copied to a local so the queued stop uses the instance current when the
    /// event fired. FireAndForget lets this synchronous event handler start the async stop without
    /// awaiting it.
    /// </summary>
    private void StopSessionOnZeroBalance()
    {
        var controller = _sessionController;
        if (controller != null)
            SafeTask.FireAndForget(() => controller.StopAsync(stopMicrophone: false, reason: "Остановка сессии из AudioBalanceUpdater.OnZeroBalance (нулевой баланс)"), "MainWindow.StopSessionOnZeroBalance");
    }

    /// <summary>
    /// FAST switches to SMART, and any other value switches to FAST.
    /// </summary>
    private void ToggleAiResponseMode()
    {
        var mode = AppState.RuntimeConfig.AiResponseMode == AiResponseMode.FAST
            ? AiResponseMode.SMART
            : AiResponseMode.FAST;
        AiResponseModeConfigurationService.SelectMode(mode);
        UpdateAiResponseModeButton();
        LogHelper.Log($"[UserAction] AI response mode selected: {mode}");
    }

    private void UpdateAiResponseModeButton()
    {
        // Uses the runtime config when present, otherwise the mode stored in AppState.Config. The
        // hint text joins the "current" label with the fast or smart label in the UI language.
        var mode = AppState.RuntimeConfig?.AiResponseMode
                   ?? AiResponseModeConfigurationService.GetSelectedMode(AppState.Config);
        UiSafe.Do(AiResponseModeButton, () =>
        {
            var isFast = mode == AiResponseMode.FAST;
            FastAiResponseModeIcon.IsVisible = isFast;
            SmartAiResponseModeIcon.IsVisible = !isFast;
            var hintKey = isFast
                ? "ai_response_mode_fast"
                : "ai_response_mode_smart";
            AiResponseModeHintText.Text = UiText.Get(_currentLanguage, "ai_response_mode_current") +
                                           " " + UiText.Get(_currentLanguage, hintKey);
        });
    }

    private void ShowAiResponseModeHint()
    {
        _popupHintController.Show(AiResponseModeHintPopup, AiResponseModeButton);
    }

    private void HideAiResponseModeHint()
    {
        PopupHintController.Hide(AiResponseModeHintPopup);
    }

    /// <summary>
    /// Names are computed before the UI call. Blank names become a translated placeholder, so the
    /// name list is the same length as config.Templates and indexes line up.
    /// </summary>
    private void FillTemplateComboBox(RuntimeConfiguration config)
    {
        var selectedIndex = config.SelectedAssistantTemplateIndex;
        var templateNames = config.Templates
            .Select(t => string.IsNullOrWhiteSpace(t.Name)
                ? TranslationManager.TranslateUiText("Без названия")
                : t.Name)
            .ToList();

        UiSafe.Do(this, () =>
        {
            // While this flag is set, SelectionChanged from the programmatic update is ignored by
            // SelectTemplateFromComboBox, so filling the lists does not count as a user choice.
            // finally clears it even if an update throws.
            _syncingTemplateComboBox = true;
            try
            {
                UpdateTemplateComboBox(TemplateComboBox, templateNames, selectedIndex);
                UpdateTemplateComboBox(MiniTemplateComboBox, templateNames, selectedIndex);
            }
            finally
            {
                _syncingTemplateComboBox = false;
            }
        });

        // The wired flags keep these subscriptions to once per combo box, since this method runs
        // again on every settings reload.
        if (!_templateComboBoxWired)
        {
            TemplateComboBox.ContainerPrepared += TemplateComboBoxOnContainerPrepared;
            // WHAT: главный выпадающий список выбора шаблона.
            TemplateComboBox.SelectionChanged += (_, _) => SelectTemplateFromComboBox(TemplateComboBox);
            _templateComboBoxWired = true;
        }

        if (!_miniTemplateComboBoxWired)
        {
            MiniTemplateComboBox.ContainerPrepared += TemplateComboBoxOnContainerPrepared;
            // WHAT: мини-список выбора шаблона.
            MiniTemplateComboBox.SelectionChanged += (_, _) => SelectTemplateFromComboBox(MiniTemplateComboBox);
            _miniTemplateComboBoxWired = true;
        }
    }

    /// <summary>
    /// An empty list disables the box. An out-of-range index selects nothing: with 5 names, index 7
    /// or -2 gives -1.
    /// </summary>
    private static void UpdateTemplateComboBox(
        ComboBox comboBox,
        IReadOnlyList<string> templateNames,
        int selectedIndex)
    {
        comboBox.ItemsSource = templateNames;
        comboBox.IsEnabled = templateNames.Count > 0;
        comboBox.SelectedIndex = selectedIndex >= 0 && selectedIndex < templateNames.Count
            ? selectedIndex
            : -1;
    }

    /// <summary>
    /// Ignores programmatic syncs, cleared selections (-1) and the period before the template
    /// provider exists.
    /// </summary>
    private void SelectTemplateFromComboBox(ComboBox comboBox)
    {
        var selectedIndex = comboBox.SelectedIndex;
        if (_syncingTemplateComboBox || selectedIndex < 0 || _templateProvider == null)
        {
            return;
        }

        SelectTemplateIndex(comboBox, selectedIndex, closeDropDown: false);
    }

    /// <summary>
    /// Re-checks the index against ItemCount because it may come from a pointer event posted
    /// earlier. SelectTemplateComboBoxes receives the chosen index, and the action buttons are
    /// re-applied for the new template.
    /// </summary>
    private void SelectTemplateIndex(ComboBox comboBox, int selectedIndex, bool closeDropDown)
    {
        if (selectedIndex < 0
            || selectedIndex >= comboBox.ItemCount
            || _templateProvider == null)
        {
            return;
        }

        if (closeDropDown)
        {
            comboBox.IsDropDownOpen = false;
        }

        _templateProvider.SelectTemplate(selectedIndex);
        LogHelper.Log("[UserAction] Template selected. index=" + selectedIndex);
        SelectTemplateComboBoxes(selectedIndex);
        ApplyActionButtons(_currentVisualSettings, _currentLanguage);
    }

    /// <summary>
    /// Remove-then-add keeps exactly one handler per container even when containers are prepared
    /// again. handledEventsToo makes it fire even after the item has handled the press itself.
    /// </summary>
    private void TemplateComboBoxOnContainerPrepared(object? sender, ContainerPreparedEventArgs e)
    {
        if (e.Container is not ComboBoxItem item)
        {
            return;
        }

        item.RemoveHandler(InputElement.PointerPressedEvent, TemplateComboBoxItemOnPointerPressed);
        item.AddHandler(InputElement.PointerPressedEvent, TemplateComboBoxItemOnPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    /// <summary>
    /// Handles left presses on the items themselves, so clicking the already-selected item still
    /// selects the template and closes the list.
    /// </summary>
    private void TemplateComboBoxItemOnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not ComboBoxItem item
            || !e.GetCurrentPoint(item).Properties.IsLeftButtonPressed
            || !TryResolveTemplateComboBoxItem(item, out var comboBox, out var selectedIndex))
        {
            return;
        }

        // The press is marked handled, and the selection is posted at Input priority so it runs
        // after the current pointer event ends.
        e.Handled = true;
        Dispatcher.UIThread.Post(() =>
            {
                SelectTemplateIndex(comboBox, selectedIndex, closeDropDown: true);
            },
            DispatcherPriority.Input);
    }

    /// <summary>
    /// Searches the main combo box first, then the mini one. When neither owns the item, the out
    /// values are set to TemplateComboBox and -1 only to satisfy the out contract, and false is
    /// returned.
    /// </summary>
    private bool TryResolveTemplateComboBoxItem(
        ComboBoxItem item,
        out ComboBox comboBox,
        out int selectedIndex)
    {
        if (TryGetTemplateComboBoxItemIndex(TemplateComboBox, item, out selectedIndex))
        {
            comboBox = TemplateComboBox;
            return true;
        }

        if (TryGetTemplateComboBoxItemIndex(MiniTemplateComboBox, item, out selectedIndex))
        {
            comboBox = MiniTemplateComboBox;
            return true;
        }

        comboBox = TemplateComboBox;
        selectedIndex = -1;
        return false;
    }

    private static bool TryGetTemplateComboBoxItemIndex(
        ComboBox comboBox,
        ComboBoxItem item,
        out int selectedIndex)
    {
        // IndexFromContainer gives a negative index when the container does not belong to this
        // combo box, which the range check rejects.
        selectedIndex = comboBox.IndexFromContainer(item);
        return selectedIndex >= 0 && selectedIndex < comboBox.ItemCount;
    }

    /// <summary>
    /// Priority order: typed question input first; if HandleQuestionInputAsync returns true nothing
    /// else runs. Next comes manual recognition for MULTI_LANG. Otherwise an answer is built from
    /// the current chat.
    /// </summary>
    private async Task PrimaryActionButtonOnClick()
    {
        LogHelper.Log("[UserAction] Primary answer button clicked");

        if (_chatMessageHandler == null || _answerProcessor == null)
        {
            LogHelper.Log("[UserAction] Primary answer skipped: chat or answer processor is not ready");
            return;
        }

        if (await HandleQuestionInputAsync())
        {
            return;
        }

        var settings = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig();
        if (settings.SttModel == SttModel.MULTI_LANG)
        {
            // WHAT: Multilang only supports manual recognition triggered by this button.
            // WHY: The UI button must work even when this model is selected while SessionInProgress is false.
            LogHelper.Log("[UserAction] Primary answer will run manual multilang recognition");
            await RecognizeMultilangNowAsync();
            return;
        }

        LogHelper.Log("[UserAction] Primary answer request started from current chat");
        await _chatMessageHandler.ProcessAnswerAsync(manualRequest: true);
    }

    /// <summary>
    /// Same decision order as the primary button, with useKnowledge true passed on every path.
    /// </summary>
    private async Task KnowledgeActionButtonOnClick()
    {
        LogHelper.Log("[UserAction] Knowledge answer button clicked");

        if (_chatMessageHandler == null || _answerProcessor == null)
        {
            LogHelper.Log("[UserAction] Knowledge answer skipped: chat or answer processor is not ready");
            return;
        }

        if (await HandleQuestionInputAsync(useKnowledge: true))
        {
            return;
        }

        var settings = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig();
        if (settings.SttModel == SttModel.MULTI_LANG)
        {
            // WHAT: Recognize current multilang audio and answer with knowledge enabled.
            // WHY: Knowledge mode should not depend on SessionInProgress for multilang.
            LogHelper.Log("[UserAction] Knowledge answer will run manual multilang recognition");
            await RecognizeMultilangNowAsync(useKnowledge: true);
            return;
        }

        LogHelper.Log("[UserAction] Knowledge answer request started from current chat");
        await _chatMessageHandler.ProcessAnswerAsync(manualRequest: true, useKnowledge: true);
    }

    /// <summary>
    /// Only checks readiness and delegates. Unlike the answer buttons, it does not look at typed
    /// input or the STT model.
    /// </summary>
    private async Task TranslateActionButtonOnClick()
    {
        LogHelper.Log("[UserAction] Translate button clicked");

        if (_chatMessageHandler == null || _answerProcessor == null)
        {
            LogHelper.Log("[UserAction] Translate skipped: chat or answer processor is not ready");
            return;
        }

        await TranslateLastMessageAsync();
    }

    /// <summary>Запуск манульного распознавания в Multilang. Синхронизирует флаг useKnowledge и запускает перехват текста для ответа.</summary>
    private async Task RecognizeMultilangNowAsync(bool? useKnowledge = null)
    {
        // A null useKnowledge is logged as "default" and later means the chat handler's default
        // behaviour.
        LogHelper.Log("[UserAction] Recognize now requested. useKnowledge=" + (useKnowledge?.ToString() ?? "default"));

        if (_chatMessageHandler == null || _sttRestService == null || _templateProvider == null)
        {
            LogHelper.Log("[UserAction] Recognize now skipped: services are not ready");
            return;
        }

        // These flags are set before recognition so the answer callback
        // (ProcessAnswerWithoutUpdatingTime) can tell the text came from this request and pick up
        // the knowledge choice.
        _chatMessageHandler.TextFromRecognizeNow = true;
        _chatMessageHandler.UseKnowledgeFromRecognizeNow = useKnowledge;
        _recordingStatusController?.ResetRecordingTimer();
        try
        {
            // With ConfigureAwait(false), the catch block may run off the UI thread.
            await _sttRestService.RecognizeNowAsync(_templateProvider).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogHelper.Log("Recognize now failed: " + ex?.ToString());
            // On failure both flags are reset so a later, unrelated recognition result is not
            // treated as a recognize-now answer.
            _chatMessageHandler.TextFromRecognizeNow = false;
            _chatMessageHandler.UseKnowledgeFromRecognizeNow = null;
            _chatMessageHandler.ShowSystemMessage(
                TranslationManager.GetUiTranslation("error_voice_recognition") + ": " + ex.Message, Melvalin.Avalonia.Models.SystemMessageType.Error);
        }
    }

    /// <summary>
    /// This is the recognizer's answer callback. It answers as a non-manual request and uses the
    /// knowledge choice left by RecognizeMultilangNowAsync.
    /// </summary>
    private Task ProcessAnswerWithoutUpdatingTime()
    {
        LogHelper.Log("[ProgramAction] Processing answer without updating time");

        if (_chatMessageHandler == null)
        {
            LogHelper.Log("[ProgramAction] Processing answer skipped: chat is not ready");
            return Task.CompletedTask;
        }

        // The value is read once and then cleared, so a knowledge choice applies to only one
        // answer. Example: after the knowledge button, the first answer gets true and later ones
        // get null.
        var useKnowledge = _chatMessageHandler.UseKnowledgeFromRecognizeNow;
        if (useKnowledge != null)
        {
            _chatMessageHandler.UseKnowledgeFromRecognizeNow = null;
        }

        // Runs ProcessAnswerAsync through UiSafe.Do at default dispatcher priority. A completed
        // task is passed as the alternative result.
        return UiSafe.Do(
            () => _chatMessageHandler.ProcessAnswerAsync(manualRequest: false, useKnowledge: useKnowledge),
            default(DispatcherPriority),
            () => Task.CompletedTask);
    }

    #endregion
}
