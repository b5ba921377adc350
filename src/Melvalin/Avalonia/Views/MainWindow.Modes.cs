/*
 * Drives the main window's mode-dependent interface: which sidebar, action, helper and header
 * buttons appear and when they accept clicks, the mouse-cursor protection toggle, answer-history
 * paging, update announcements, notes editing, tab switching and saving window bounds.
 * StartupVisualSettings feed the Apply methods, while AppState session state and the screenshot
 * service decide which buttons are enabled. Dialogs and resize toggling turn cursor protection off
 * through ApplyMouseCursorProtection(false), and notes editing turns it off through its own
 * helpers; afterwards each path puts it back. Notes editing is a small state machine over
 * _notesEditing and _skipNextNotesLostFocusForContextMenu: BeginNotesEditing enters it and
 * FinishNotesEditing leaves it and saves the text. Size and position saves go through restartable
 * timers, so a burst of moves or resizes ends in one write.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using ChatWindow.Localization;

namespace Melvalin.Avalonia.Views
{
    public partial class MainWindow : ProtectedWindow, IModalDialogCursorProtectionOwner
    {
        /// <summary>
        /// Sets both the fixed and the minimum dimensions, so the button stays a size-by-size
        /// square even when the layout has less room.
        /// </summary>
        private static void ApplyWindowHeaderButtonChrome(Button button, double size)
        {
            button.Width = size;
            button.Height = size;
            button.MinWidth = size;
            button.MinHeight = size;
        }

        private static bool IsMiniInterfaceMode(string mode)
        {
            return InterfaceModeSettings.IsMini(mode);
        }

        /// <summary>
        /// In mini interface the sidebar is hidden. The request mode label and its host are always
        /// hidden here, and the request mode buttons are updated with the same case-insensitive
        /// AUTO test passed as both arguments.
        /// </summary>
        private void ApplySidebarMode(StartupVisualSettings settings, bool miniInterface)
        {
            SidebarPanel.IsVisible = !miniInterface;
            RequestModeLabel.IsVisible = false;
            RequestModeButtonHost.IsVisible = false;
            bool autoRecognizeMode = string.Equals(
                settings.RecognizeMode,
                "AUTO",
                System.StringComparison.OrdinalIgnoreCase);
            UpdateRequestModeButtons(autoRecognizeMode, autoRecognizeMode);
        }

        /// <summary>
        /// Shows the action only when knowledge is enabled, its button is switched on, and the
        /// speech model is not multi-language in manual mode. For example, SttModel "multi_lang"
        /// with mode "Manual" returns false, because both comparisons ignore case.
        /// </summary>
        private static bool ShouldShowKnowledgeAction(StartupVisualSettings settings)
        {
            return settings.KnowledgeEnabled
                && settings.ShowKnowledgeButton
                && !IsMultiLangManualMode(settings);
        }

        /// <summary>
        /// Hidden in multi-language manual mode. Otherwise the result depends only on the selected
        /// assistant template.
        /// </summary>
        private bool ShouldShowTranslateAction(StartupVisualSettings settings)
        {
            if (IsMultiLangManualMode(settings))
            {
                return false;
            }

            // Prefers the template provider's selection and falls back to the runtime config
            // template at the selected index. ElementAtOrDefault yields null for an out-of-range
            // index, and a null RuntimeConfig short-circuits the whole chain to null.
            var selectedTemplate = _templateProvider?.GetSelectedTemplateModel()
                                   ?? AppState.RuntimeConfig?.Templates.ElementAtOrDefault(AppState.RuntimeConfig.SelectedAssistantTemplateIndex);
            // A missing template counts as AUTO here, but the return still requires a non-null
            // template.
            var mode = selectedTemplate?.RecognizedTranslationMode ?? RecognizedTranslationMode.AUTO;
            // Only AUTO and ONLY_TRANSLATION allow translation. Any other mode hides the button
            // even when a target language is set.
            var translationEnabled = mode is RecognizedTranslationMode.AUTO or RecognizedTranslationMode.ONLY_TRANSLATION;
            var hasTargetLanguage = selectedTemplate != null && !string.IsNullOrWhiteSpace(selectedTemplate.RecognizedPhrasesTranslationLanguage);
            return selectedTemplate != null && translationEnabled && hasTargetLanguage;
        }

        private static bool IsMultiLangManualMode(StartupVisualSettings settings)
        {
            return string.Equals(settings.SttModel, "MULTI_LANG", System.StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    settings.MultiLangModelMode,
                    "MANUAL",
                    System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each call appends one star column, places the button in it and advances the shared
        /// counter. Callers must place buttons in column order so the indices match the
        /// definitions. Star columns split the leftover width equally.
        /// </summary>
        private void PlaceActionButton(Button button, ref int column)
        {
            ActionButtonGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            Grid.SetColumn(button, column);
            column++;
        }

        /// <summary>
        /// An Auto column sizes to the history button's content, so that button takes no share of
        /// the star width.
        /// </summary>
        private void PlaceAnswerHistoryButton(Button button, ref int column)
        {
            ActionButtonGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            Grid.SetColumn(button, column);
            column++;
        }

        private void ApplyHelperButtons(StartupVisualSettings settings)
        {
            // Clamps opacity into 0 to 1: 1.4 becomes 1.0 and -0.2 becomes 0.0.
            double opacity = Math.Clamp(settings.HelperButtonsOpacity, 0.0, 1.0);
            HelperButtonsPanel.Opacity = opacity;
            // Only "Hidden" hides the panel. Only "BottomRightHorizontal" gives a horizontal row,
            // and every other value, null included, gives a vertical stack.
            HelperButtonsPanel.IsVisible = !string.Equals(settings.HelperButtonsPlacement, "Hidden", StringComparison.OrdinalIgnoreCase);
            HelperButtonsPanel.Orientation = string.Equals(settings.HelperButtonsPlacement, "BottomRightHorizontal", StringComparison.OrdinalIgnoreCase)
                ? Orientation.Horizontal
                : Orientation.Vertical;
        }

        /// <summary>
        /// The primary action also works while a multi-shot screenshot request is pending, even
        /// with no session. Knowledge and translate need a running session. The request-mode and
        /// answer-mode switches lock during a session or pending multi-shot, and the inline, popup,
        /// normal and mini variants are kept in step.
        /// </summary>
        private void ApplyActionButtonsEnabledState()
        {
            bool sessionInProgress = AppState.SessionInProgress;
            bool hasPendingMultiShotRequest = _screenShotService?.HasPendingMultiShotRequest == true;

            PrimaryActionButton.IsEnabled = sessionInProgress || hasPendingMultiShotRequest;
            KnowledgeActionButton.IsEnabled = sessionInProgress;
            TranslateActionButton.IsEnabled = sessionInProgress;
            bool autoRecognizeRequestModeCanChange = !sessionInProgress && !hasPendingMultiShotRequest;
            SpeakerRequestModeButton.IsEnabled = autoRecognizeRequestModeCanChange;
            MicrophoneRequestModeButton.IsEnabled = autoRecognizeRequestModeCanChange;
            SpeakerRequestModePopupButton.IsEnabled = autoRecognizeRequestModeCanChange;
            MicrophoneRequestModePopupButton.IsEnabled = autoRecognizeRequestModeCanChange;
            AnswerModeHeaderButton.IsEnabled = autoRecognizeRequestModeCanChange;
            MiniAnswerModeHeaderButton.IsEnabled = autoRecognizeRequestModeCanChange;
            ApplyAnswerClarificationButtonsEnabledState();
            _hoverActionController?.ApplyVisualState();
        }

        public void RefreshActionButtonsEnable()
        {
            // Wraps the state update in UiSafe.Do with the action button grid as the target.
            UiSafe.Do(ActionButtonGrid, ApplyActionButtonsEnabledState);
        }
        /// <summary>
        /// Does the refresh synchronously and returns a completed task, so async callers can await
        /// it.
        /// </summary>
        private Task RefreshSessionControlsAsync()
        {
            RefreshActionButtonsEnable();
            return Task.CompletedTask;
        }

        private void ApplyMouseCursorProtection(bool enabled)
        {
            // The disable path cancels active input before and after turning protection off. It
            // also posts one more cancel at Input priority, so input already queued on the
            // dispatcher is cleared after the change. The source window is restored before the
            // flag is cleared.
            if (!enabled)
            {
                MouseCursorProtection.CancelActiveInput();
                RestoreSourceWindowFromCursorProtection();
                _mouseCursorProtectionEnabled = false;
                MouseCursorProtection.SetEnabled(this, false);
                DisposeClickThroughMirrorWindowIfUnused();
                MouseCursorProtection.CancelActiveInput();
                global::Avalonia.Threading.Dispatcher.UIThread.Post(
                    MouseCursorProtection.CancelActiveInput,
                    global::Avalonia.Threading.DispatcherPriority.Input);
                UpdateResizeButtonVisibility();
                return;
            }

            // Before enabling, the notes tab drops out of editing when mini interface is on.
            EnsureMiniNotesViewModeForCursorProtection(enabled);

            // If SetEnabled reports failure, the flag stays false, an unused mirror window is
            // disposed and the resize controls are shown again.
            if (!MouseCursorProtection.SetEnabled(this, true))
            {
                _mouseCursorProtectionEnabled = false;
                DisposeClickThroughMirrorWindowIfUnused();
                MouseCursorProtection.CancelActiveInput();
                UpdateResizeButtonVisibility();
                return;
            }

            // On success the mirror window is shown first and activated only when the source
            // window is not yet parked. Then the source window is parked.
            _mouseCursorProtectionEnabled = true;
            ShowOrUpdateClickThroughMirrorWindow(activate: !_sourceWindowParkedForCursorProtection);
            ParkSourceWindowForCursorProtection();
            UpdateResizeButtonVisibility();
        }

        /// <summary>
        /// Dialog helpers read this to decide whether protection has to be suspended around a modal
        /// dialog.
        /// </summary>
        bool IModalDialogCursorProtectionOwner.IsMouseCursorProtectionEnabledForDialog => _mouseCursorProtectionEnabled;

        void IModalDialogCursorProtectionOwner.SuspendMouseCursorProtectionForDialog()
        {
            // Does nothing when protection is already off.
            if (!_mouseCursorProtectionEnabled)
            {
                return;
            }

            ApplyMouseCursorProtection(false);
        }

        void IModalDialogCursorProtectionOwner.RestoreMouseCursorProtectionAfterDialog()
        {
            // Restores window interactivity first. Protection is then re-enabled whenever the
            // window is visible and protection is currently off.
            RestoreMainWindowInteractivityAfterDialog();
            if (IsVisible && !_mouseCursorProtectionEnabled)
            {
                ApplyMouseCursorProtection(true);
            }
            RefreshInvisibilityDisabledVisualState();
        }
        
        /// <summary>
        /// Any negative direction shows the previous page, and zero or positive shows the next: -1
        /// goes back, 0 and 1 go forward. Does nothing without a chat handler. The buttons are
        /// refreshed after every move.
        /// </summary>
        private void NavigateAnswerHistoryPage(int direction)
        {
            if (_chatMessageHandler == null)
            {
                return;
            }

            if (direction < 0)
            {
                LogHelper.Log("[UserAction] Previous answer page clicked");
                _chatMessageHandler.ShowPreviousAnswerPage();
            }
            else
            {
                LogHelper.Log("[UserAction] Next answer page clicked");
                _chatMessageHandler.ShowNextAnswerPage();
            }

            UpdateAnswerHistoryButtons();
        }

        private void NavigateAnswerHistoryToLatest()
        {
            if (_chatMessageHandler == null)
            {
                return;
            }

            LogHelper.Log("[UserAction] Latest answer page clicked");
            _chatMessageHandler.ShowLatestAnswerPage();
            UpdateAnswerHistoryButtons();
        }

        private void UpdateAnswerHistoryButtons()
        {
            // Without a handler, a fallback state is used: visible only for FROM_TOP direction,
            // with no navigation possible and zero counts.
            var state = _chatMessageHandler?.GetAnswerPageNavigationState()
                        ?? new AnswerPageNavigationState(IsFromTopChatDisplayDirection(_currentVisualSettings.ChatDisplayDirection), false, false, false, 0, 0);
            // In FROM_TOP direction, back and forward stay visible even when the state says
            // hidden. The latest button's visibility follows CanGoLatest alone.
            bool visible = state.IsVisible || IsFromTopChatDisplayDirection(_currentVisualSettings.ChatDisplayDirection);

            UiSafe.Do(this, () =>
            {
                AnswerHistoryBackButton.IsVisible = visible;
                AnswerHistoryForwardButton.IsVisible = visible;
                AnswerHistoryLatestButton.IsVisible = state.CanGoLatest;
                AnswerHistoryBackButton.IsEnabled = state.CanGoBack;
                AnswerHistoryForwardButton.IsEnabled = state.CanGoForward;
                AnswerHistoryLatestButton.IsEnabled = state.CanGoLatest;
            });
        }

        private static bool IsFromTopChatDisplayDirection(string direction)
        {
            // Compares case-insensitively, so a null direction gives false.
            return string.Equals(direction, "FROM_TOP", StringComparison.OrdinalIgnoreCase);
        }

        private async Task ShowProblemReportWindowAsync()
        {
            LogHelper.Log("[UserAction] Problem report button clicked");
            // The server config can switch the feature off even after the click. The hint is
            // hidden on both paths.
            if (!GlobalServerConfig.Instance.Config.ShowProblemReportButton)
            {
                LogHelper.Log("[UserAction] Problem report skipped: button is disabled by server config");
                HideProblemReportHint();
                return;
            }

            ClearQuestionInputCapture();
            HideProblemReportHint();
            var window = new ProblemReportWindow();
            var result = await ShowMainOwnedDialogAsync<bool?>(window);
            // Only a true result shows the confirmation; false and null do not.
            if (result == true)
            {
                ShowChatSystemMessage(global::ChatWindow.Localization.TranslationManager.GetUiTranslation("problem_report_sent"), SystemMessageType.Info);
            }
        }

        private void CheckAudioDeviceAvailabilityOnStartup()
        {
            // Runs at most once after a chat handler exists. A missing handler returns without
            // setting the flag, so a later call can still run.
            if (_startupAudioDeviceAvailabilityChecked || _chatMessageHandler == null)
            {
                return;
            }

            // Set before the check, so a failing check is not retried.
            _startupAudioDeviceAvailabilityChecked = true;

            try
            {
                var runtimeConfig = AppState.ReloadRuntimeConfig();
                // Reloads the runtime config and drops duplicate warnings by ordinal comparison,
                // so each distinct message appears once as an error.
                foreach (var warning in AudioDeviceAvailabilityService.GetUnavailableDeviceMessages(runtimeConfig).Distinct(System.StringComparer.Ordinal))
                {
                    LogHelper.Log("[Startup] Audio device availability warning: " + warning);
                    _chatMessageHandler.ShowSystemMessage(
                        ChatWindow.Localization.TranslationManager.GetUiTranslation("error_voice_recognition") + ": " + warning,
                        SystemMessageType.Error);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Log("[Startup] Audio device availability check failed: " + ex.Message, ex);
                _chatMessageHandler.ShowSystemMessage(
                    ChatWindow.Localization.TranslationManager.GetUiTranslation("error_voice_recognition") + ": " + ex.Message,
                    SystemMessageType.Error);
            }
        }

        private void LogStartupLayeredStyleAfterProtection()
        {
            // Logs the extended style in hex, so 255 is written as 0xFF. When the style can't be
            // read, only the unavailable marker is logged.
            if (ScreenCaptureProtection.TryGetLayeredStyle(this, out bool hasLayered, out long exStyle))
            {
                LogHelper.Log(
                    "[Startup] Main window after show and capture protection. " +
                    $"hasWsExLayered={hasLayered}, exStyle=0x{exStyle:X}");
                return;
            }

            LogHelper.Log("[Startup] Main window after show and capture protection. layeredStyleUnavailable=true");
        }

        private async Task<bool?> ShowSettingsWindowAsync(SettingsWindow settingsWindow, bool useModelessOwner)
        {
            // Modal path: the helper shows the dialog owned by this window and returns its result.
            if (!useModelessOwner)
            {
                return await OwnedDialogHelper.ShowDialogAsync<bool?>(settingsWindow, this);
            }

            // Modeless path: ownership is configured and the window is shown non-modally. A
            // TaskCompletionSource completes from Closed with the window's Result. The handler is
            // attached before Show, and TrySetResult ignores any repeated Closed.
            var closeCompletion = new TaskCompletionSource<bool?>();
            OwnedDialogHelper.Configure(settingsWindow, this);
            settingsWindow.Closed += delegate
            {
                closeCompletion.TrySetResult(settingsWindow.Result);
            };
            settingsWindow.Show(this);
            return await closeCompletion.Task;
        }

        private async Task<TResult> ShowMainOwnedDialogAsync<TResult>(Window dialog)
        {
            return await OwnedDialogHelper.ShowDialogAsync<TResult>(dialog, this);
        }

        private void RestoreMainWindowInteractivityAfterDialog(bool activateOwner = true)
        {
            // Cancels active protected input, then restores the owner. The owner is activated only
            // when requested and the source window is not parked. Finally the non-activating style
            // is reapplied with the negated ShowInTaskbar flag.
            MouseCursorProtection.CancelActiveInput();
            OwnedDialogHelper.RestoreOwnerInteractivity(this, activateOwner && !_sourceWindowParkedForCursorProtection);
            NonActivatingWindowHelper.Apply(this, !ShowInTaskbar);
        }

        private async Task CheckForUpdatesOnStartAsync()
        {
            var updateResult = await _updateCheckService.CheckForUpdatesAsync();
            // Stops when the service says not to show, or the version list is empty.
            if (!updateResult.ShouldShow || updateResult.AvailableVersions.Count == 0)
            {
                return;
            }
            // Caches the versions for the update button, shows the buttons and posts the
            // announcement. Then it records these versions as shown through the service.
            _availableUpdateVersions = updateResult.AvailableVersions;
            UiSafe.Do(this, ShowUpdateButtons);

            ShowUpdateAnnouncement(_availableUpdateVersions);
            _updateCheckService.MarkUpdatesShown(_availableUpdateVersions);
        }

        private void ShowUpdateAnnouncement(IReadOnlyList<ClientVersionDto> availableVersions)
        {
            HideResizeHint();

            string announcement = BuildUpdateAnnouncementMessage(availableVersions);
            // Trims the version ids and drops blank ones; Cast only narrows the nullable type. For
            // example " A ", null and "" become just "A".
            string[] versions = availableVersions
                .Select(version => version.VersionId?.Trim())
                .Where(versionId => !string.IsNullOrWhiteSpace(versionId))
                .Cast<string>()
                .ToArray();
            _chatMessageHandler?.ShowUpdateAnnouncement(announcement, versions);
        }

        /// <summary>
        /// Builds a heading and a blank line, then for each version in sorted order its trimmed id
        /// and normalized description, each only when non-blank, plus a blank line. It ends with
        /// the download label, ": " and the URL for the current OS, with no trailing newline.
        /// </summary>
        private static string BuildUpdateAnnouncementMessage(IReadOnlyList<ClientVersionDto> availableVersions)
        {
            var builder = new System.Text.StringBuilder();
            builder.AppendLine(global::ChatWindow.Localization.TranslationManager.GetUiTranslation("update_heading"));
            builder.AppendLine();

            foreach (var version in UpdateVersionHelper.SortVersions(availableVersions))
            {
                if (!string.IsNullOrWhiteSpace(version.VersionId))
                {
                    builder.AppendLine(version.VersionId.Trim());
                }

                if (!string.IsNullOrWhiteSpace(version.Description))
                {
                    builder.AppendLine(NormalizeUpdateText(version.Description));
                }

                builder.AppendLine();
            }

            builder.Append(global::ChatWindow.Localization.TranslationManager.GetUiTranslation("update_download"));
            builder.Append(": ");
            builder.Append(UpdateInfoWindow.GetDownloadUrlForCurrentOs());

            return builder.ToString();
        }

        /// <summary>
        /// Turns each two-character backslash-n sequence into a real newline, then trims. For
        /// example "Fixes\nMore " becomes "Fixes", a newline and "More".
        /// </summary>
        private static string NormalizeUpdateText(string text)
        {
            return text
                .Replace("\\n", System.Environment.NewLine)
                .Trim();
        }

        private async Task UpdateButtonOnClickAsync()
        {
            LogHelper.Log("[UserAction] Update button clicked. availableVersions=" + _availableUpdateVersions.Count);
            // Uses the versions cached at startup; with none cached, the click does nothing.
            if (_availableUpdateVersions.Count == 0)
            {
                return;
            }

            var response = new UpdateResponseDto
            {
                AvailableVersions = _availableUpdateVersions,
                NewVersionAvailable = true
            };

            var updateWindow = new UpdateInfoWindow(response);
            await ShowMainOwnedDialogAsync<bool?>(updateWindow);

            // The buttons are hidden only when the user chose to ignore the updates in the dialog.
            if (updateWindow.UpdatesIgnored)
            {
                UiSafe.Do(this, HideUpdateButtons);
            }
        }

        private void ShowUpdateButtons()
        {
            UpdateButtonHost.IsVisible = true;
            UpdateButton.IsEnabled = true;
            MiniUpdateButton.IsVisible = true;
            MiniUpdateButton.IsEnabled = true;
        }

        /// <summary>
        /// Hiding changes visibility only; enabled state is left as is.
        /// </summary>
        private void HideUpdateButtons()
        {
            UpdateButtonHost.IsVisible = false;
            MiniUpdateButton.IsVisible = false;
        }

        private async Task RunTrainingFromSidebarAsync()
        {
            try
            {
                // Training failures are logged and swallowed, so the sidebar click never faults.
                await Training.TrainingManager.RunTrainingAsync(this);
            }
            catch (Exception ex)
            {
                LogHelper.Log("Ошибка при запуске обучения: " + ex.Message, ex);
            }
        }

        private static void OpenHelpFromSidebar()
        {
            try
            {
                var url = "https://help.example/instructions";
                // Outside Russian, a lang tag is appended, with "&" or "?" chosen by whether the
                // URL already has a query.
                if (!string.Equals(TranslationManager.GetCurrentLanguage(), "ru", StringComparison.OrdinalIgnoreCase))
                {
                    var languageTag = TranslationManager.GetCurrentLanguageTag();
                    url += url.Contains("?") ? "&" : "?";
                    url += $"lang={languageTag}";
                }

                // Shell execute hands the URL to the system's default handler. Failures are only
                // logged.
                var psi = new ProcessStartInfo(url)
                {
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                LogHelper.Log(global::ChatWindow.Localization.TranslationManager.GetUiTranslation("error_open_link") + ": " + ex.Message, ex);
            }
        }

        private void ToggleWindowResizeMode()
        {
            // Protection is turned off while the resize mode switches and turned back on only if
            // it was on before.
            bool wasMouseCursorProtectionEnabled = _mouseCursorProtectionEnabled;
            if (wasMouseCursorProtectionEnabled)
            {
                ApplyMouseCursorProtection(false);
            }

            SetSystemResizeMode(!_resizeEnabled);
            UpdateResizeControlsState();

            if (wasMouseCursorProtectionEnabled)
            {
                ApplyMouseCursorProtection(true);
            }
        }

        private void UpdateResizeButtonVisibility()
        {
            UpdateResizeControlsState();
        }

        private void UpdateResizeControlsState()
        {
            UiSafe.Do(WindowButtonsPanel, () =>
            {
                // The resize button is hidden while protection or the phantom window is on. The
                // restore button is hidden only by protection.
                ResizeButton.IsVisible = !_mouseCursorProtectionEnabled && !_phantomWindowEnabled;
                RestoreButton.IsVisible = !_mouseCursorProtectionEnabled;
            });
        }

        private void SetSystemResizeMode(bool enabled)
        {
            _resizeEnabled = enabled;
            _windowResizeModeController.SetEnabled(enabled);
        }

        private void ScheduleWindowSizeSave()
        {
            // Stop then Start restarts the interval. The save therefore runs once, after changes
            // pause for a full interval.
            _windowSizeSaveTimer.Stop();
            _windowSizeSaveTimer.Start();
        }

        private void ScheduleWindowPositionSave()
        {
            _windowPositionSaveTimer.Stop();
            _windowPositionSaveTimer.Start();
        }

        private void WindowSizeSaveTimerOnTick(object? sender, EventArgs e)
        {
            // Stops the timer first, so each burst of changes causes exactly one save.
            _windowSizeSaveTimer.Stop();
            SaveWindowSize();
        }

        private void WindowPositionSaveTimerOnTick(object? sender, EventArgs e)
        {
            _windowPositionSaveTimer.Stop();
            SaveWindowPosition();
        }

        private void SaveWindowBounds()
        {
            // While the window is expanded, the restore bounds are saved instead of the expanded
            // ones. Both values are written without saving, then stored with a single Save.
            if (_windowBoundsMaximizer.IsExpanded &&
                _windowBoundsMaximizer.TryGetRestoreBounds(out PixelPoint restorePosition, out Size restoreSize))
            {
                SaveWindowSize(restoreSize, save: false);
                SaveWindowPosition(restorePosition, save: false);
                AppState.Config.Save();
                return;
            }

            SaveWindowSize(save: false);
            SaveWindowPosition(save: false);
            AppState.Config.Save();
        }

        private void SaveWindowSize(bool save = true)
        {
            SaveWindowSize(new Size(Width, Height), save);
        }

        private void SaveWindowSize(Size size, bool save = true)
        {
            // Stores physical pixels by multiplying by the primary screen scaling: 800 at 1.5
            // becomes 1200. With no primary screen the scale is 1.0.
            double scale = Screens.Primary?.Scaling ?? 1.0;
            AppState.Config.SetDouble("WindowWidth", size.Width * scale);
            AppState.Config.SetDouble("WindowHeight", size.Height * scale);
            if (save)
            {
                AppState.Config.Save();
            }
        }

        private void SaveWindowPosition(bool save = true)
        {
            // Skipped while the source window is parked or external-page saving is suspended, so a
            // parked position is never stored.
            if (_sourceWindowParkedForCursorProtection || IsExternalPageWindowPositionSavingSuspended())
            {
                return;
            }

            SaveWindowPosition(Position, save);
        }

        /// <summary>
        /// Position is already in pixels, so it is stored without the scaling applied to size.
        /// </summary>
        private static void SaveWindowPosition(PixelPoint position, bool save = true)
        {
            AppState.Config.SetDouble("WindowLeft", position.X);
            AppState.Config.SetDouble("WindowTop", position.Y);
            if (save)
            {
                AppState.Config.Save();
            }
        }

        private void RefreshSwitchTabGesture()
        {
            RefreshSwitchTabGesture(HotkeysConfigStore.Load());
        }

        private void RefreshSwitchTabGesture(IEnumerable<HotkeyActionConfig> actions)
        {
            // Takes the first SwitchTab entry, matched case-insensitively. A missing entry or
            // blank gesture falls back to the platform default, which differs on macOS.
            var switchTab = actions.FirstOrDefault(x => string.Equals(x.Id, "SwitchTab", System.StringComparison.OrdinalIgnoreCase));
            _switchTabGesture = string.IsNullOrWhiteSpace(switchTab?.Gesture)
                ? GetDefaultSwitchTabGesture()
                : switchTab.Gesture;
        }

        private static string GetDefaultSwitchTabGesture()
        {
            return HotkeyActionDefinitions.GetDefaultGesture("SwitchTab", OperatingSystem.IsMacOS());
        }

        private void MainWindowOnKeyDown(object? sender, KeyEventArgs e)
        {
            // Local hotkeys take priority. The switch-tab gesture is tested only when none of them
            // handled the key.
            if (TryHandleLocalHotkey(e))
            {
                return;
            }

            if (!HotkeyGestureMatcher.Matches(e, _switchTabGesture))
            {
                return;
            }

            e.Handled = true;
            SwitchToNotesTab();
        }

        internal void SwitchToNotesTab()
        {
            // Toggles: from Notes it goes to Chat, and from any other tab to Notes.
            SelectMainTab(_selectedMainTab == MainTabKind.Notes ? MainTabKind.Chat : MainTabKind.Notes);
        }

        private void SelectMainTab(MainTabKind tab)
        {
            UiSafe.Do(this, () =>
            {
                // Leaving notes first saves and ends editing and restores cursor protection,
                // before the tab state changes.
                if (_selectedMainTab == MainTabKind.Notes && tab != MainTabKind.Notes)
                {
                    FinishNotesEditing();
                    RestoreMouseCursorProtectionAfterNotes();
                }

                _selectedMainTab = tab;
                bool notesSelected = tab == MainTabKind.Notes;
                ChatDragPanel.IsVisible = !notesSelected;
                BottomPanel.IsVisible = !notesSelected;
                NotesPanel.IsVisible = notesSelected;
                bool notesViewMode = notesSelected && ShouldShowMiniNotesInViewModeForCursorProtection(_mouseCursorProtectionEnabled);
                UpdateHeaderTabSwitchButton();

                if (notesSelected)
                {
                    HideResizeHint();
                    // In mini interface with protection, notes open read-only. Otherwise editing
                    // starts, or the editor is refocused if editing was already on.
                    if (notesViewMode)
                    {
                        FinishNotesEditing();
                    }
                    else if (!_notesEditing)
                    {
                        BeginNotesEditing();
                    }
                    else
                    {
                        FocusNotesEditor();
                    }
                }
                else
                {
                    ChatScrollViewer.Focus(NavigationMethod.Unspecified);
                }
            });
        }

        private bool ShouldShowMiniNotesInViewModeForCursorProtection(bool cursorProtectionEnabled)
        {
            // True only when mini interface and protection are both on.
            return _miniInterfaceMode && cursorProtectionEnabled;
        }

        private void EnsureMiniNotesViewModeForCursorProtection(bool cursorProtectionEnabled)
        {
            if (_selectedMainTab != MainTabKind.Notes ||
                !ShouldShowMiniNotesInViewModeForCursorProtection(cursorProtectionEnabled))
            {
                return;
            }

            FinishNotesEditing();
        }

        private void UpdateHeaderTabSwitchButton()
        {
            // The label names the tab the button switches to, so on notes it shows the chat label.
            string targetKey = _selectedMainTab == MainTabKind.Notes ? "chat_tab" : "notes_label";
            UiSafe.Do(HeaderTabSwitchButton, () =>
            {
                HeaderTabSwitchButton.Content = UiText.Get(_currentLanguage, targetKey);
                HeaderTabSwitchButton.IsVisible = true;
            });
        }

        private void MainWindowOnPointerPressedForNotesEditing(object? sender, PointerPressedEventArgs e)
        {
            // Ignored unless notes are being edited on a visible notes panel. Otherwise a press
            // anywhere outside the editor ends editing.
            if (!_notesEditing || _selectedMainTab != MainTabKind.Notes || !NotesPanel.IsVisible)
            {
                return;
            }

            var point = e.GetCurrentPoint(this).Position;
            if (IsVisualUnderPoint(NotesEditor, point))
            {
                return;
            }

            FinishNotesEditing();
        }

        private void NotesEditorOnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // A right-click while editing sets a one-shot flag, so the focus loss from opening the
            // context menu does not end editing.
            if (!_notesEditing || !e.GetCurrentPoint(NotesEditor).Properties.IsRightButtonPressed)
            {
                return;
            }

            _skipNextNotesLostFocusForContextMenu = true;
            FocusNotesEditor();
        }

        private void NotesEditorOnLostFocus()
        {
            // The flag is consumed by the first focus loss; a later one ends editing.
            if (_skipNextNotesLostFocusForContextMenu)
            {
                _skipNextNotesLostFocusForContextMenu = false;
                return;
            }

            FinishNotesEditing();
        }

        private void BeginNotesEditing()
        {
            UiSafe.Do(NotesEditor, () =>
            {
                // Protection is turned off and activation allowed before editing starts, so the
                // editor can take keyboard focus.
                DisableMouseCursorProtectionForNotesEditing();
                AllowMainWindowActivationForNotesEditing();
                _notesEditing = true;
                NotesEditor.IsReadOnly = false;
                NotesEditor.Focusable = true;
                // The caret is shown in the foreground brush. Focus is tried at once and again at
                // Input priority.
                NotesEditor.CaretBrush = NotesEditor.Foreground;
                FocusNotesEditor();
                Dispatcher.UIThread.Post(FocusNotesEditor, DispatcherPriority.Input);
            });
        }

        private void FocusNotesEditor()
        {
            // Returns when not editing, so a posted focus that runs after FinishNotesEditing does
            // nothing.
            if (!_notesEditing)
            {
                return;
            }

            ActivateMainWindowForNotesEditing();
            NotesEditor.Focus(NavigationMethod.Unspecified);
        }

        private void FinishNotesEditing()
        {
            UiSafe.Do(NotesEditor, () =>
            {
                // Saves only when editing or the editor is still writable. A second call finds
                // both false and skips the save.
                if (_notesEditing || !NotesEditor.IsReadOnly)
                {
                    NotesEditor.IsReadOnly = true;
                    NotesStore.Save(NotesEditor.Text ?? string.Empty);
                }

                // The flags, focusability and transparent caret are reset on every call, and
                // main-window non-activation is restored.
                _notesEditing = false;
                _skipNextNotesLostFocusForContextMenu = false;
                NotesEditor.Focusable = false;
                NotesEditor.CaretBrush = global::Avalonia.Media.Brushes.Transparent;
                RestoreMainWindowNonActivationAfterNotes();
            });
        }
    }
}
