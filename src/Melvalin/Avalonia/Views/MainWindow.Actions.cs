/*
 * Event handlers for the main window's chrome buttons, its open, resize, move and theme events,
 * and the settings dialog. Bounds changes feed two save timers, but nothing is scheduled while
 * `_windowBoundsMaximizer` suppresses persistence or the window is expanded, so temporary bounds
 * are not stored. The cursor-protection flags decide whether the click-through mirror window is
 * shown and whether position saves are skipped. The settings handler captures focus and
 * cursor-protection state before the dialog opens and restores interactivity in a `finally` block
 * afterwards.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Melvalin.Avalonia.Services;
using System;

namespace Melvalin.Avalonia.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// Fixed timings for this window's actions: size saves use 500 ms, position saves 400 ms,
        /// the question input has a 500 ms double-click window and a 25 ms focus-clear delay, and
        /// the clipboard toast stays visible for 3 s.
        /// </summary>
        private static readonly TimeSpan WindowSizeSaveDelay = TimeSpan.FromMilliseconds(500);
        private static readonly TimeSpan WindowPositionSaveDelay = TimeSpan.FromMilliseconds(400);
        private static readonly TimeSpan QuestionInputDoubleClickDelay = TimeSpan.FromMilliseconds(500);
        private static readonly TimeSpan QuestionInputFocusClearDelay = TimeSpan.FromMilliseconds(25);
        private static readonly TimeSpan ClipboardToastVisibleDuration = TimeSpan.FromSeconds(3);

        private void InitializeWindowActionUi()
        {
            {
                // The notes editor only displays text here: it is read-only, cannot take focus and
                // has a transparent caret, and its text comes from `NotesStore.Load()`.
                NotesEditor.IsReadOnly = true;
                NotesEditor.Focusable = false;
                NotesEditor.CaretBrush = global::Avalonia.Media.Brushes.Transparent;
                NotesEditor.Text = NotesStore.Load();

            }

        }

        private void OnCloseButtonClick(object? sender, RoutedEventArgs e)
        {
            LogHelper.Log("[UserAction] Main close button clicked");
            Close();
        }

        private void OnRestoreButtonClick(object? sender, RoutedEventArgs e)
        {
            // The logged `expanded` value is the state before `Toggle()`, which is the state being
            // left.
            LogHelper.Log("[UserAction] Main restore/maximize clicked. expanded=" + _windowBoundsMaximizer.IsExpanded);

            // Both timers are stopped before the toggle, so a save that was already pending cannot
            // fire against the bounds the toggle produces.
            _windowSizeSaveTimer.Stop();
            _windowPositionSaveTimer.Stop();

            _windowBoundsMaximizer.Toggle();

            // Saves are scheduled again only after returning to normal size, so expanded bounds
            // are never queued for saving.
            if (!_windowBoundsMaximizer.IsExpanded)
            {
                ScheduleWindowSizeSave();
                ScheduleWindowPositionSave();
            }
            UpdateRestoreIcon();
        }

        private void OnResizeButtonClick(object? sender, RoutedEventArgs e)
        {
            LogHelper.Log("[UserAction] Resize mode toggle clicked");
            ToggleWindowResizeMode();
        }

        private void OnProblemReportButtonClick(object? sender, RoutedEventArgs e)
        {
            // The click handler returns at once, and the string names the background task.
            SafeTask.FireAndForget(ShowProblemReportWindowAsync, "MainWindow.ShowProblemReportWindowAsync");
        }

        private void OnWindowOpened(object? sender, EventArgs e)
        {
            LogHelper.Log("[MainWindow] Window opened");

            // The layered-style log is posted to run later on the UI thread at `Loaded` priority,
            // not inside this handler.
            Dispatcher.UIThread.Post(LogStartupLayeredStyleAfterProtection, DispatcherPriority.Loaded);

            FlushPendingSystemMessages();
            ShowMissingMacPermissionsNoticeOnStartup();
            CheckAudioDeviceAvailabilityOnStartup();
            SetSystemResizeMode(false);
            // This condition reads the parked flag before `ParkSourceWindowForCursorProtection`
            // runs on the next lines.
            ShowOrUpdateClickThroughMirrorWindow(_mouseCursorProtectionEnabled && !_sourceWindowParkedForCursorProtection);
            if (_mouseCursorProtectionEnabled)
            {
                ParkSourceWindowForCursorProtection();
            }
            UpdateResizeControlsState();
            // The flag limits the startup update check to one run for this window instance, even
            // if `Opened` fires again.
            if (!_updatesCheckedOnStart)
            {
                _updatesCheckedOnStart = true;
                SafeTask.FireAndForget(CheckForUpdatesOnStartAsync, "MainWindow.CheckForUpdatesOnStart");
            }
        }

        private void OnWindowSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            // While persistence is suppressed, a pending size save is cancelled instead of
            // rescheduled. The mirror update and the teleprompter call still run in both cases.
            if (_windowBoundsMaximizer.SuppressBoundsPersistence)
            {
                _windowSizeSaveTimer.Stop();
            }
            else
            {
                ScheduleWindowSizeSave();
            }

            ScheduleClickThroughMirrorWindowUpdate();
            TeleprompterManager.EnsureAboveProgramWindows();
        }

        private void OnWindowPositionChanged(object? sender, PixelPointEventArgs e)
        {
            // Records that the window moved while a focus clear is waiting for mouse-up.
            if (_questionInputFocusClearPendingOnMouseUp)
            {
                _questionInputWindowMovedAfterPendingFocusClear = true;
            }

            // Any one of these conditions cancels the pending position save and returns early,
            // which also skips `EnsureAboveProgramWindows`; the size handler does not skip it.
            if (_windowBoundsMaximizer.SuppressBoundsPersistence
                || _sourceWindowParkedForCursorProtection
                || IsExternalPageWindowPositionSavingSuspended())
            {
                _windowPositionSaveTimer.Stop();
                return;
            }

            ScheduleWindowPositionSave();
            TeleprompterManager.EnsureAboveProgramWindows();
        }

        private void OnRequestedThemeChanged(object? sender, EventArgs e)
        {
            TeleprompterManager.EnsureAboveProgramWindows();
            RefreshInvisibilityDisabledVisualState();
        }

        private async void OnSettingsButtonClick(object? sender, RoutedEventArgs e)
        {
            LogHelper.Log("[UserAction] Settings button clicked");
            // Focus is captured before any dialog work, and the `finally` block restores it even
            // if showing the dialog throws.
            IDialogFocusRestoreSession dialogFocusRestoreSession = DialogFocusRestoreService.Capture();
            ClearQuestionInputCapture();

            // The cursor-protection state is read at click time, before the dialog can change it.
            var shouldRestoreCursorProtectionModal = _mouseCursorProtectionEnabled;

            var settingsWindow = new SettingsWindow();
            // Font and chrome color changes apply to this window while the dialog is still open,
            // each marshalled through `UiSafe.Do`.
            settingsWindow.MainFontFamilyChanged += fontFamily =>
                UiSafe.Do(this, () => ApplyFontFamily(fontFamily));
            settingsWindow.MainChromeColorsChanged += (borderColor, iconColor) =>
                UiSafe.Do(this, () => ApplyMainChromeColors(borderColor, iconColor));
            settingsWindow.HotkeysChanged += ReloadHotkeys;
            RefreshInvisibilityDisabledVisualState();

            bool? result;
            try
            {
                result = await ShowSettingsWindowAsync(settingsWindow, shouldRestoreCursorProtectionModal);
                ClearQuestionInputCapture();

                // Only an explicit `true` counts as a save; `false` and `null` both take the
                // no-save branch.
                if (result == true)
                {
                    LogHelper.Log("[UserAction] Settings dialog closed with save");

                    await RefreshFromSavedSettingsAsync();
                }
                else
                {
                    LogHelper.Log("[UserAction] Settings dialog closed without save");
                    // Visual settings can be saved even when the dialog closes without a save, so
                    // local settings are reloaded from config in that case. Hotkeys are reloaded
                    // either way.
                    if (settingsWindow.MainVisualSettingsSaved)
                    {
                        RefreshLocalSettingsFromSavedConfig();
                    }
                    ReloadHotkeys();
                }
            }
            finally
            {
                // Runs whether the dialog closed normally or threw, so the main window does not
                // stay in its dialog state.
                RestoreMainWindowInteractivityAfterDialog(false);
                dialogFocusRestoreSession.RestoreAfterDialog("Settings dialog");
                RefreshInvisibilityDisabledVisualState();
            }
        }

        private void OnNotesEditorGotFocus(object? sender, RoutedEventArgs e)
        {
            // The editor's LostFocus: leaving the editor ends editing and saves, except for the one
            // focus loss a right-click context menu causes.
            NotesEditorOnLostFocus();
        }

        private void OnToggleStartButtonClick(object? sender, RoutedEventArgs e)
        {
            LogHelper.Log("[UserAction] Toggle start button clicked");
            // When no session controller exists, the click is only logged. The pressed button is
            // passed so the controller knows which control started it.
            _sessionController?.HandleToggleStart(ToggleStartButton, e);
        }

        private void OnMiniToggleStartButtonClick(object? sender, RoutedEventArgs e)
        {
            LogHelper.Log("[UserAction] Mini toggle start button clicked");
            // Same path as the main toggle button, but passes the mini button instead.
            _sessionController?.HandleToggleStart(MiniToggleStartButton, e);
        }

        private void OnToggleAudioSourceButtonClick(object? sender, RoutedEventArgs e)
        {
            ToggleRecognizeMode();
        }

        private void OnAnswerModeHeaderButtonClick(object? sender, RoutedEventArgs e)
        {
            ToggleAdvisorMode();
        }

        private void OnAiResponseModeButtonClick(object? sender, RoutedEventArgs e)
        {
            ToggleAiResponseMode();
        }

        private void OnAiResponseModeButtonPointerEntered(object? sender, PointerEventArgs e)
        {
            ShowAiResponseModeHint();
        }

        private void OnAiResponseModeButtonPointerExited(object? sender, PointerEventArgs e)
        {
            HideAiResponseModeHint();
        }

        private void OnAiResponseModeButtonPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Pressing the button hides the hint, not just moving the pointer away.
            HideAiResponseModeHint();
        }

        private void OnProblemReportButtonPointerEntered(object? sender, PointerEventArgs e)
        {
            ShowProblemReportHint();
        }

        /// <summary>
        /// Hides the problem-report hint when the pointer leaves, mirroring the show call on enter.
        /// </summary>
        private void OnProblemReportButtonPointerExited(object? sender, PointerEventArgs e)
        {
            HideProblemReportHint();
        }
    }
}
