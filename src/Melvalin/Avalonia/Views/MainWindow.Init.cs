/*
 * Applies saved visual and startup settings to the main window: size, position, opacity, theme
 * colours, localized texts, interface mode, font sizes and the action-button row.
 * ApplyStartupSettings loads the settings, resets an off-screen position with a queued warning,
 * then calls ApplySettings. RefreshLocalSettingsFromSavedConfig repeats that later and also
 * reloads runtime settings, the Chrome WebSocket service and hotkeys, and
 * RefreshFromSavedSettingsAsync then reloads account status. Because ApplySettings can run many
 * times, the wired flags keep event subscriptions to a single attach. _syncingTransparencySlider
 * stops programmatic slider updates from being saved back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Melvalin.Avalonia;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using ChatWindow.Localization;
using static Melvalin.Avalonia.Services.UiText;

namespace Melvalin.Avalonia.Views
{
    public partial class MainWindow : ProtectedWindow, IModalDialogCursorProtectionOwner
    {
        /// <summary>
        /// Показывает системное chat-уведомление о недостающих macOS permissions один раз после запуска UI.
        /// </summary>
        private void ShowMissingMacPermissionsNoticeOnStartup()
        {
            // The flag limits the notice to one showing per window instance.
            if (_startupMacPermissionsNoticeShown)
            {
                return;
            }

            // The flag is set before the work, so a failure inside the try block is logged once
            // and never retried.
            _startupMacPermissionsNoticeShown = true;
            try
            {
                var message = MacPermissionsChatNoticeService.BuildMissingPermissionsMessage();
                // An empty or whitespace message is skipped, so nothing is added to the chat.
                if (!string.IsNullOrWhiteSpace(message))
                {
                    // If the chat handler does not exist yet, the message is dropped while the
                    // flag stays set.
                    _chatMessageHandler?.ShowSystemMessage(
                        message,
                        SystemMessageType.Warning);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed so a failing notice cannot break startup.
                LogHelper.Log($"macOS permissions startup chat notice failed: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Обновляет окно из текущего сохраненного конфига без перезапуска приложения.
        /// </summary>
        internal async Task RefreshFromSavedSettingsAsync()
        {
            // Local settings are applied synchronously first; the account status load runs
            // afterwards with the startup subscription message suppressed.
            RefreshLocalSettingsFromSavedConfig();
            await LoadAccountStatusAsync(showStartupSubscriptionMessage: false);
        }

        /// <summary>
        /// Применяет только локальные настройки из AppState.Config, без загрузки баланса, даты и полного аккаунта с сервера.
        /// </summary>
        internal void RefreshLocalSettingsFromSavedConfig()
        {
            LogHelper.Log("[MainWindow] Refreshing settings from saved config");

            // Settings are read again from storage rather than reused from _currentVisualSettings,
            // so edits saved elsewhere take effect.
            var settings = StartupVisualSettings.Load();
            ApplySettings(settings);
            // Runtime settings, the Chrome WebSocket service and hotkeys are refreshed only after
            // the visual settings are applied.
            ReloadRuntimeSettings();
            RefreshChromeWebSocketService();
            ReloadHotkeys();
        }

        private void InitializeNotesTab()
        {
            // The notes editor starts read-only, unfocusable and with an invisible caret, and its
            // text comes from NotesStore.
            UiSafe.Do(NotesEditor, () =>
            {
                NotesEditor.IsReadOnly = true;
                NotesEditor.Focusable = false;
                NotesEditor.CaretBrush = Brushes.Transparent;
                NotesEditor.Text = NotesStore.Load();
            });
            // Tunnel routing lets the window see a press before child controls do, and
            // handledEventsToo delivers presses that children have already marked handled.
            AddHandler(
                PointerPressedEvent,
                MainWindowOnPointerPressedForNotesEditing,
                RoutingStrategies.Tunnel,
                handledEventsToo: true);
            // The editor gets its own tunnelling handler as well, so presses inside it are seen
            // even when the inner text box handles them.
            NotesEditor.AddHandler(
                PointerPressedEvent,
                NotesEditorOnPointerPressed,
                RoutingStrategies.Tunnel,
                handledEventsToo: true);
            // The chat tab is the initially selected main tab.
            SelectMainTab(MainTabKind.Chat);
        }

        private void ApplySettings(StartupVisualSettings settings)
        {
            // Theme and popup-hint visibility are taken from AppState.Config and override whatever
            // the loaded settings object held.
            settings.Theme = ApplicationThemeService.GetConfiguredTheme(AppState.Config);
            settings.ShowPopupHints = PopupHintVisibilityPolicy.IsEnabled(AppState.Config);
            // The field holds the same object, so the ShowQuestionInputLine assignment below is
            // also visible through _currentVisualSettings.
            _currentVisualSettings = settings;
            _popupHintController.SetEnabled(settings.ShowPopupHints);
            settings.ShowQuestionInputLine = AppState.Config.GetBool("ShowQuestionInputLine", true);
            ApplicationThemeService.ApplyFromConfig(AppState.Config);
            ApplyMainThemePalette(settings.Theme);
            RefreshSwitchTabGesture();

            // Stored sizes are divided by the primary screen scaling. For example, 1500 at scaling
            // 1.5 gives a width of 1000. A zero or negative stored size falls back to 1000×600
            // before the division, and with no primary screen the scaling is 1.0.
            var scaling = Screens.Primary?.Scaling ?? 1.0;
            Width = (settings.WindowWidth > 0 ? settings.WindowWidth : 1000) / scaling;
            Height = (settings.WindowHeight > 0 ? settings.WindowHeight : 600) / scaling;
            // Outside Windows, any leftover parking state is cleared, so the window is never
            // treated as parked on those platforms.
            if (!OperatingSystem.IsWindows() && _sourceWindowParkedForCursorProtection)
            {
                _sourceWindowParkedForCursorProtection = false;
                _sourceWindowPositionBeforeCursorProtection = null;
                _cursorProtectionMirrorStartPosition = null;
            }

            var configuredWindowPosition = GetConfiguredWindowPosition(settings);
            // Parking happens only on Windows, with cursor protection enabled, before the window
            // is shown, and when the window is not already parked.
            var shouldParkSourceWindowForCursorProtection = OperatingSystem.IsWindows()
                && settings.AutoChangeMouseCursor
                && !IsVisible
                && !_sourceWindowParkedForCursorProtection;
            if (shouldParkSourceWindowForCursorProtection)
            {
                // Without a saved position, a centred position is computed from the Width and
                // Height just assigned above.
                var sourcePositionBeforeCursorProtection = configuredWindowPosition ?? GetCenteredWindowPosition(scaling);
                // Both sources are null only when there is no primary screen; in that case the
                // window is centred by the platform and is not parked.
                if (sourcePositionBeforeCursorProtection is { } positionBeforeCursorProtection)
                {
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    _sourceWindowPositionBeforeCursorProtection = positionBeforeCursorProtection;
                    _cursorProtectionMirrorStartPosition = positionBeforeCursorProtection;
                    _sourceWindowParkedForCursorProtection = true;
                    // The real position is kept in the two fields above while the window sits at
                    // the hidden coordinate.
                    Position = new PixelPoint(
                        CursorProtectionHiddenWindowCoordinate,
                        CursorProtectionHiddenWindowCoordinate);
                }
                else
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
            }
            else if (_sourceWindowParkedForCursorProtection)
            {
                // When the window is already parked, the manual placement keeps it from being
                // re-centred over its hidden position.
                WindowStartupLocation = WindowStartupLocation.Manual;
            }
            else if (configuredWindowPosition is { } wp)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Position = wp;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // Opacity is clamped once, and the same value drives both the window and the slider
            // below.
            var windowOpacity = ClampWindowOpacity(settings.WindowOpacity);
            ApplyWindowOpacity(windowOpacity);
            Topmost = settings.IsTopMost;
            ShowInTaskbar = settings.ShowInTaskBar;
            // The window is non-activating whenever it is hidden from the taskbar.
            NonActivatingWindowHelper.Apply(this, !ShowInTaskbar);
            // The Dock setting is applied only once the window is visible.
            if (IsVisible)
            {
                MacDockVisibilityPlatform.Apply(settings.ShowInTaskBar);
            }

            // A missing or blank language falls back to "ru".
            var language = string.IsNullOrWhiteSpace(settings.Language) ? "ru" : settings.Language;
            _currentLanguage = language;
            UpdateAiResponseModeButton();
            UiSafe.Do(BalanceText, () => BalanceText.Text = UiText.Get(language, "status_loading"));
            UiSafe.Do(ResetDateText, () => ResetDateText.Text = UiText.Get(language, "status_loading"));
            UiSafe.Do(AnswerModeHintText, () => AnswerModeHintText.Text = UiText.Get(language, "answer_mode_hint"));
            UiSafe.Do(ProblemReportHintText, () => ProblemReportHintText.Text = UiText.Get(language, "problem_report_hint"));
            // An AiModel value of 1 shows the full-mode label; any other value shows the fast-mode
            // label.
            UiSafe.Do(RequestModeLabel, () => RequestModeLabel.Text = UiText.Get(language, AppState.AiModel == 1 ? "full_mode" : "fast_mode"));
            UiSafe.Do(ShotLabelText, () => ShotLabelText.Text = UiText.Get(language, "shot_label"));
            UiSafe.Do(ShowHistoryHintText, () => ShowHistoryHintText.Text = UiText.Get(language, "show_history_hint"));
            UpdateShowHistoryButtonVisibility(settings.ChatDisplayDirection);
            UpdateAnswerHistoryButtons();
            // The resize hint text depends on whether automatic mouse-cursor changing is enabled.
            var resizeHintText = UiText.Get(language, settings.AutoChangeMouseCursor
                ? "resize_hint_clickthrough"
                : "resize_hint_normal");
            UiSafe.Do(ResizeHintText, () => ResizeHintText.Text = resizeHintText);

            var miniInterface = IsMiniInterfaceMode(settings.InterfaceMode);
            QuestionInputRow.IsVisible = settings.ShowQuestionInputLine;
            // Hiding the input line also ends input capture and cancels every pending focus-clear
            // step and its timer, so none of them acts on a hidden box.
            if (!settings.ShowQuestionInputLine)
            {
                SetQuestionInputCaptureActive(false, false);
                _questionInputFocusClearPendingOnMouseUp = false;
                _questionInputFocusClearPendingAfterOutsideClick = false;
                _questionInputWindowMovedAfterPendingFocusClear = false;
                _questionInputFocusClearTimer.Stop();
            }
            ApplyInterfaceMode(settings, miniInterface);
            ApplySidebarMode(settings, miniInterface);
            _cpuUsageHeaderIndicator?.SetEnabled(settings.ShowCpuUsage);
            ConfigureTransparencySlider(windowOpacity);
            var fontSize = ClampFontSize(settings.FontSize, settings.MaxFontSize);
            ApplyFontSize(fontSize);
            ApplyServerConfigFromGlobal();
            // ApplySettings runs on every refresh; without this flag each refresh would attach
            // another copy of these handlers.
            if (!_questionCounterWired)
            {
                QuestionInputTextBox.TextChanged += (_, _) =>
                {
                    UpdateQuestionCounterText();
                    UpdateShortcutTracking();
                };
                // A double tap starts a coroutine that selects text in the input box, and its
                // callback consumes the primary mouse click.
                QuestionInputTextBox.DoubleTapped += (_, _) =>
                    StartCoroutine(TextEditing.GetSelectionOnDoubleClick(
                        QuestionInputTextBox,
                        (_, _) => ConsumePrimaryMouseClickForAppAction()));
                QuestionInputTextBox.GotFocus += (_, _) => SelectFocusedQuestionInputIfPendingSingleFocusClear();
                // The tunnelling pointer handler sees presses before the TextBox handles them
                // itself.
                QuestionInputTextBox.AddHandler(
                    PointerPressedEvent,
                    QuestionInputTextBoxOnPointerPressed,
                    RoutingStrategies.Tunnel);
                QuestionInputTextBox.KeyDown += QuestionInputTextBoxOnKeyDown;
                _questionCounterWired = true;
            }
            // Action and helper buttons, hover settings and cursor protection are applied after
            // the language and interface mode are set.
            ApplyActionButtons(settings, language);
            ApplyHelperButtons(settings);
            ApplyHoverSettings(settings.HoverAnswerEnabled, settings.HoverShotEnabled);
            ApplyMouseCursorProtection(settings.AutoChangeMouseCursor);
            // The current tab is selected again so its visuals match the new settings.
            SelectMainTab(_selectedMainTab);
            RefreshInvisibilityDisabledVisualState();
        }

        private void UpdateShowHistoryButtonVisibility(string chatDisplayDirection)
        {
            // History buttons are shown only for the top-down chat direction, and their hint popup
            // is closed when they are hidden.
            var visible = IsFromTopChatDisplayDirection(chatDisplayDirection);
            UiSafe.Do(this, () =>
            {
                foreach (var button in GetShowHistoryButtons())
                {
                    button.IsVisible = visible;
                }

                if (!visible)
                {
                    ShowHistoryHintPopup.IsOpen = false;
                }
            });
        }

        /// <summary>
        /// Yields the standard and mini history buttons so both modes are updated together.
        /// </summary>
        private IEnumerable<Button> GetShowHistoryButtons()
        {
            yield return ShowHistoryButton;
            yield return MiniShowHistoryButton;
        }

        private void ApplyStartupSettings()
        {
            var settings = StartupVisualSettings.Load();
            // If the saved position lies outside every screen it is reset, and a warning is queued
            // for the chat before the settings are applied.
            if (StartupWindowPositionService.ResetMainWindowPositionIfOutsideScreens(settings, Screens))
            {
                AppState.PendingSystemMessages.Enqueue((
                    TranslationManager.GetUiTranslation("startup_window_position_reset"),
                    SystemMessageType.Warning));
            }

            ApplySettings(settings);
        }

        private static PixelPoint? GetConfiguredWindowPosition(StartupVisualSettings settings)
        {
            // A value of -1 in either coordinate means no saved position. Otherwise both values
            // are rounded, so 100.6 becomes 101.
            if (settings.WindowLeft == -1 || settings.WindowTop == -1)
            {
                return null;
            }

            return new PixelPoint(
                (int)Math.Round(settings.WindowLeft),
                (int)Math.Round(settings.WindowTop));
        }

        /// <summary>
        /// Centres the window in the primary screen's working area, in physical pixels.
        /// </summary>
        private PixelPoint? GetCenteredWindowPosition(double scaling)
        {
            var screen = Screens.Primary;
            if (screen == null)
            {
                return null;
            }

            var area = screen.WorkingArea;
            // Width and Height are converted back to pixels, with a minimum of 1. For example,
            // 1000 at scaling 1.5 gives 1500.
            var width = Math.Max(1, (int)Math.Round(Width * scaling));
            var height = Math.Max(1, (int)Math.Round(Height * scaling));
            // With a working area 1920 wide at X 0 and a window 1500 wide, x = 210. A window wider
            // than the area is pinned to the area's left or top edge by Math.Max(0, …).
            var x = area.X + Math.Max(0, (area.Width - width) / 2);
            var y = area.Y + Math.Max(0, (area.Height - height) / 2);
            return new PixelPoint(x, y);
        }

        private void ApplyMainThemePalette(string theme)
        {
            // Border and icon colours come from the config, with the theme palette passed as a
            // fallback source.
            var palette = ApplicationThemeService.GetPalette(theme);
            ApplyMainChromeColors(
                ApplicationThemeService.GetConfiguredBorderColor(AppState.Config, palette),
                ApplicationThemeService.GetConfiguredMainIconColor(AppState.Config, palette));
        }

        private void ApplyMainChromeColors(string borderColor, string iconColor)
        {
            // Accent colours go into the window resources, and each listed AccentIconButton also
            // gets the parsed colour set directly.
            ApplicationThemeService.ApplyMainChromeAccents(Resources, borderColor, iconColor);

            var accent = ParseMainHeaderColor(iconColor);
            foreach (var button in new AccentIconButton[]
            {
                SettingsButton, MiniToggleStartButton, MiniToggleAudioSourceButton,
                MiniScreenshotButton, MiniCodeReviewButton, MiniPasteFromClipboardButton,
                MiniAnswerModeHeaderButton, MiniShowHistoryButton, MiniUpdateButton,
                ToggleAudioSourceButton, AiResponseModeButton, AnswerModeHeaderButton,
                ShowHistoryButton, ProblemReportButton, ClearContextButton, ClearChatButton,
                ScrollToBottomButton, ResizeButton, RestoreButton, CloseButton
            })
            {
                button.AccentColor = accent;
            }
        }

        private static Color ParseMainHeaderColor(string color)
        {
            // An unparsable colour falls back to "#000000". The cast requires CreateBrush to
            // return a SolidColorBrush.
            return ((SolidColorBrush)ApplicationThemeService.CreateBrush(color, "#000000")).Color;
        }

        private static SolidColorBrush CreateMainSurfaceBrush(string color, double opacity)
        {
            var brush = (SolidColorBrush)ApplicationThemeService.CreateBrush(
                color,
                "#000000");
            // Surface brushes use the same opacity clamp as the window.
            brush.Opacity = ClampWindowOpacity(opacity);
            return brush;
        }

        /// <summary>
        /// Header buttons and popups are forced fully opaque, while content controls follow the
        /// clamped window opacity.
        /// </summary>
        private void ApplyMainInteractiveControlsOpacity(double opacity)
        {
            var effectiveOpacity = ClampWindowOpacity(opacity);
            foreach (var control in GetAlwaysOpaqueHeaderControls())
            {
                control.Opacity = 1.0;
            }

            foreach (var control in GetMainOpacityAwareControls())
            {
                control.Opacity = effectiveOpacity;
            }
        }

        private IEnumerable<Control> GetAlwaysOpaqueHeaderControls()
        {
            yield return SettingsButton;
            yield return MiniToggleStartButton;
            yield return MiniToggleAudioSourceButton;
            yield return MiniScreenshotButton;
            yield return MiniCodeReviewButton;
            yield return MiniPasteFromClipboardButton;
            yield return MiniAnswerModeHeaderButton;
            yield return MiniUpdateButton;
            yield return ToggleAudioSourceButton;
            yield return AiResponseModeButton;
            yield return AnswerModeHeaderButton;
            yield return ProblemReportButton;
            yield return ClearContextButton;
            yield return ClearChatButton;
            yield return ScrollToBottomButton;
            yield return ResizeButton;
            yield return RestoreButton;
            yield return CloseButton;
            yield return AnswerModePopup;
            yield return AddKnowledgePopup;
            yield return UpdateHintPopup;
            yield return ActionButtonHintPopup;
            yield return AnswerModeHintPopup;
            yield return ShowHistoryHintPopup;
            yield return ProblemReportHintPopup;
        }

        private IEnumerable<Control> GetMainOpacityAwareControls()
        {
            yield return StandardHeaderControls;
            yield return MiniHeaderControls;
            yield return TemplateComboBox;
            yield return MiniTemplateComboBox;
            yield return AnswerPanel;
            yield return AudioInputLevelIndicator;
            yield return QuestionInputRow;
            yield return QuestionInputCard;
            yield return HoverPanel;
            yield return ShotButton;
            yield return PrimaryActionButton;
            yield return KnowledgeActionButton;
            yield return TranslateActionButton;
            yield return AnswerHistoryBackButton;
            yield return AnswerHistoryForwardButton;
            yield return AnswerHistoryLatestButton;
            yield return BalanceText;
            yield return ResetDateText;
            yield return ShotBalanceText;
            yield return RequestModeLabel;
            yield return ShotLabelText;
            yield return UpdateHintBorder;
            yield return UpdateHintText;
            yield return ActionButtonHintBorder;
            yield return ActionButtonHintText;
            yield return AnswerModeHintText;
            yield return ShowHistoryHintText;
            yield return ProblemReportHintText;
            yield return HeaderTransparencySlider;
            yield return HeaderTransparencyValueText;
            yield return TranslationLanguageComboBox;
            yield return CpuUsageIndicatorHost;
        }

        private async Task LoadAudioBalanceAsync()
        {
            try
            {
                // The audio balance comes back in seconds for AppState.UserId. On failure it is
                // logged and the balance text shows the formatter's error text instead.
                var balance = await BalanceService.Instance.GetBalanceSecondsAsync(AppState.UserId);
                UiSafe.Do(this, () => BalanceText.Text = FormatAudioBalance(balance));
                LogHelper.Log($"[AccountStatus] Audio balance loaded. seconds={balance}");
            }
            catch (Exception ex)
            {
                LogHelper.Log($"[AccountStatus] Audio balance load failed: {ex.Message}", ex);
                UiSafe.Do(this, () => BalanceText.Text = AudioBalanceTextFormatter.FormatError());
            }
        }

        private async Task LoadShotBalanceAsync()
        {
            try
            {
                var shots = await BalanceService.Instance.GetShotBalanceAsync(AppState.UserId);
                UiSafe.Do(this, () => ShotBalanceText.Text = shots.ToString());
                LogHelper.Log($"[AccountStatus] Shot balance loaded. shots={shots}");
            }
            catch (Exception ex)
            {
                LogHelper.Log($"[AccountStatus] Shot balance load failed: {ex.Message}", ex);
                // A failed shot-balance load shows "!" in place of the count.
                UiSafe.Do(this, () => ShotBalanceText.Text = "!");
            }
        }

        private static string FormatAudioBalance(long seconds)
        {
            return AudioBalanceTextFormatter.Format(seconds, false, true);
        }

        private void ApplyFontFamily(string fontFamily)
        {
            // The normalized family name is used for both the window and the existing chat
            // messages, so they match.
            var normalizedFontFamily = ApplicationFontFamilySettings.Normalize(fontFamily);
            FontFamily = ApplicationFontFamilySettings.Create(normalizedFontFamily);
            _chatMessageHandler?.UpdateAllMessagesFontFamily(normalizedFontFamily);
        }

        private void ConfigureTransparencySlider(double windowOpacity)
        {
            // The slider range is 0.20 to 1.00 in steps of 0.05.
            HeaderTransparencySlider.Minimum = 0.20;
            HeaderTransparencySlider.Maximum = 1.00;
            HeaderTransparencySlider.TickFrequency = 0.05;

            // The ValueChanged handler is attached only once, even though this method runs on
            // every settings apply.
            if (!_transparencySliderWired)
            {
                HeaderTransparencySlider.ValueChanged += (_, _) => HeaderTransparencySliderOnValueChanged();
                _transparencySliderWired = true;
            }

            // While this flag is set, the ValueChanged handler returns early, so setting the value
            // from code is not saved back. The finally block clears the flag even if the
            // assignment throws.
            _syncingTransparencySlider = true;
            try
            {
                HeaderTransparencySlider.Value = ClampWindowOpacity(windowOpacity);
            }
            finally
            {
                _syncingTransparencySlider = false;
            }
        }

        private void HeaderTransparencySliderOnValueChanged()
        {
            if (_syncingTransparencySlider)
            {
                return;
            }

            // A user change to the slider is clamped, applied at once and saved.
            var opacity = ClampWindowOpacity(HeaderTransparencySlider.Value);
            ApplyWindowOpacity(opacity);
            SaveWindowOpacity(opacity);
        }

        private void ApplyWindowOpacity(double opacity)
        {
            WindowOpacityService.Apply(this, opacity);
        }

        private static double ClampWindowOpacity(double opacity)
        {
            return MainVisualSettingsStore.ClampWindowOpacity(opacity);
        }

        private static void SaveWindowOpacity(double opacity)
        {
            MainVisualSettingsStore.SaveWindowOpacity(opacity);
        }

        private void ApplyFontSize(int fontSize)
        {
            // Sizes are computed before the UI action, from the same clamped font size.
            var inputControlHeight = CalculateQuestionInputControlHeight(fontSize);
            var inputLineHeight = CalculateQuestionInputLineHeight(fontSize);
            var inputRightPadding = CalculateQuestionInputRightPadding(fontSize);
            UiSafe.Do(this, () =>
            {
                QuestionInputTextBox.FontSize = fontSize;
                QuestionInputTextBox.LineHeight = inputLineHeight;
                QuestionInputTextBox.Padding = new Thickness(10, 4, inputRightPadding, 4);
                ApplyQuestionInputControlHeight(QuestionInputTextBox, inputControlHeight);
                // The counter font is two points smaller than the input font with a floor of 10,
                // so 14 gives 12 and 11 gives 10.
                QuestionCounterText.FontSize = Math.Max(10, fontSize - 2);
            });

            _chatMessageHandler?.UpdateAllMessagesFontSize(fontSize);
        }

        private static double CalculateQuestionInputControlHeight(int fontSize)
        {
            // Height is the line height plus vertical padding and border, never less than the
            // minimum, rounded up to a whole unit.
            return Math.Ceiling(Math.Max(
                QuestionInputMinControlHeight,
                CalculateQuestionInputLineHeight(fontSize) + QuestionInputVerticalPadding + QuestionInputBorderHeight));
        }

        private static double CalculateQuestionInputLineHeight(int fontSize)
        {
            // Font sizes below 1 are treated as 1 before the multiplier and the rounding up.
            return Math.Ceiling(Math.Max(1, fontSize) * QuestionInputLineHeightMultiplier);
        }

        private static double CalculateQuestionInputRightPadding(int fontSize)
        {
            // Right padding, which leaves room for the counter, grows only for font sizes above
            // the base size; at or below it only the base padding is used.
            var extraFontSize = Math.Max(0, fontSize - QuestionInputBaseFontSize);
            return Math.Ceiling(
                QuestionInputBaseCounterPadding +
                extraFontSize * QuestionInputCounterPaddingPerExtraFontPixel);
        }

        private static void ApplyQuestionInputControlHeight(Layoutable control, double height)
        {
            // Setting both Height and MinHeight keeps layout from shrinking the box below the
            // computed height.
            control.Height = height;
            control.MinHeight = height;
        }

        /// <summary>
        /// Применяет к окну глобальные параметры вопрос-ответ из GlobalServerConfig.
        /// </summary>
        internal void ApplyServerConfigFromGlobal()
        {
            // The length limit changes with server config, so the counter is refreshed below.
            _questionMaxLength = GlobalServerConfig.Instance.GetEffectiveQuestionInputMaxLength();
            var showProblemReportButton = GlobalServerConfig.Instance.Config.ShowProblemReportButton;
            UiSafe.Do(this, () =>
            {
                QuestionInputTextBox.MaxLength = _questionMaxLength;
                ProblemReportButton.IsVisible = showProblemReportButton;
                if (!showProblemReportButton)
                {
                    // Hiding the report button also closes its hint popup, so it does not stay
                    // open without its anchor.
                    ProblemReportHintPopup.IsOpen = false;
                }
            });
            UpdateQuestionCounterText();
        }

        private void UpdateQuestionCounterText()
        {
            UiSafe.Do(QuestionCounterText, () =>
            {
                var currentLength = QuestionInputTextBox.Text?.Length ?? 0;
                // A positive limit shows "count / limit", such as "12 / 500"; a limit of 0 or less
                // shows only the count.
                QuestionCounterText.Text = _questionMaxLength > 0
                    ? $"{currentLength} / {_questionMaxLength}"
                    : currentLength.ToString(CultureInfo.InvariantCulture);
            });
        }

        private void SaveFontSize(int fontSize)
        {
            // Saving returns the updated configuration, which is passed on to the template
            // provider and the chat handler.
            var configuration = MainVisualSettingsStore.SaveFontSize(fontSize);
            _templateProvider?.UpdateConfig(configuration);
            _chatMessageHandler?.UpdateConfig(configuration);
        }

        private static int ClampFontSize(double fontSize, double maxFontSize)
        {
            return MainVisualSettingsStore.ClampFontSize(fontSize, maxFontSize);
        }

        private void ApplyActionButtons(StartupVisualSettings settings, string language)
        {
            // The MULTI_LANG check ignores case and switches the primary and translate labels to
            // their recognize variants.
            var isMultiLang = string.Equals(settings.SttModel, "MULTI_LANG", StringComparison.OrdinalIgnoreCase);
            var showKnowledge = ShouldShowKnowledgeAction(settings);
            var showTranslate = ShouldShowTranslateAction(settings);

            UiSafe.Do(ActionButtonGrid, () =>
            {
                PrimaryActionButton.Content = UiText.Get(language, isMultiLang ? "recognize_and_answer" : "get_answer");
                KnowledgeActionButton.Content = UiText.Get(language, "get_answer_with_knowledge");
                TranslateActionButton.Content = UiText.Get(language, isMultiLang ? "translate_button_recognize" : "translate_button");
                PrimaryActionButton.IsVisible = true;
                KnowledgeActionButton.IsVisible = showKnowledge;
                TranslateActionButton.IsVisible = showTranslate;
                // A button's right border is dropped when another action button follows it, so
                // neighbours don't draw a double line; the last visible button keeps a full
                // border. For example, with knowledge hidden and translate shown, Primary gets a
                // right border of 0 and Translate gets 1.
                PrimaryActionButton.BorderThickness = new Thickness(1, 1, showKnowledge || showTranslate ? 0 : 1, 1);
                KnowledgeActionButton.BorderThickness = new Thickness(1, 1, showTranslate ? 0 : 1, 1);
                TranslateActionButton.BorderThickness = new Thickness(1);
                ApplyActionButtonsEnabledState();

                // Columns are rebuilt on every call: the three history buttons first, then
                // Primary, then the optional buttons, each placement advancing column.
                ActionButtonGrid.ColumnDefinitions.Clear();
                var column = 0;
                PlaceAnswerHistoryButton(AnswerHistoryBackButton, ref column);
                PlaceAnswerHistoryButton(AnswerHistoryForwardButton, ref column);
                PlaceAnswerHistoryButton(AnswerHistoryLatestButton, ref column);
                PlaceActionButton(PrimaryActionButton, ref column);
                if (showKnowledge)
                {
                    PlaceActionButton(KnowledgeActionButton, ref column);
                }
                else
                {
                    // Hidden buttons are put back in column 0, so they never point at a column
                    // that no longer exists.
                    Grid.SetColumn(KnowledgeActionButton, 0);
                }
                if (showTranslate)
                {
                    PlaceActionButton(TranslateActionButton, ref column);
                }
                else
                {
                    Grid.SetColumn(TranslateActionButton, 0);
                }
            });
        }

        private void ApplyInterfaceMode(StartupVisualSettings settings, bool miniInterface)
        {
            // The mode is stored before the UI action because ApplyInterfaceHeaderChrome reads
            // _miniInterfaceMode.
            _miniInterfaceMode = miniInterface;
            UiSafe.Do(this, () =>
            {
                StandardHeaderControls.IsVisible = !miniInterface;
                MiniHeaderControls.IsVisible = miniInterface;
                TemplateComboBox.IsVisible = !miniInterface;
                MiniTemplateComboBox.IsVisible = miniInterface;
                ApplyInterfaceHeaderChrome();
                HeaderTransparencyPanel.IsVisible = settings.ShowTransparencySlider;
                ActionButtonHintPopup.IsOpen = false;
                // Entering mini mode closes the standard header's popups.
                if (miniInterface)
                {
                    AnswerModePopup.IsOpen = false;
                    AnswerModeHintPopup.IsOpen = false;
                    ShowHistoryHintPopup.IsOpen = false;
                }
                // The answer-mode popup is re-anchored to whichever header button is active in the
                // current mode.
                SetAnswerModePopupPlacementTarget(GetActiveAnswerModeHeaderButton());
                UpdateHeaderTabSwitchButton();
            });
        }

        private void ApplyInterfaceHeaderChrome()
        {
            // The header is a fixed 38 units high in both modes; only the settings button width
            // differs, 38 in mini mode and 48 otherwise.
            HeaderBar.Height = 38;
            HeaderBar.BorderThickness = new Thickness(0, 0, 0, 1);

            SettingsButton.Width = _miniInterfaceMode ? 38 : 48;
            SettingsButton.Height = 38;
            StandardHeaderControls.Height = 38;
            WindowButtonsPanel.Height = 38;

            ApplyWindowHeaderButtonChrome(ProblemReportButton, 38);
            ApplyWindowHeaderButtonChrome(ResizeButton, 38);
            ApplyWindowHeaderButtonChrome(RestoreButton, 38);
            ApplyWindowHeaderButtonChrome(CloseButton, 38);
            ProblemReportButton.BorderThickness = new Thickness(0);
            ResizeButton.BorderThickness = new Thickness(0);
            RestoreButton.BorderThickness = new Thickness(0);
            CloseButton.BorderThickness = new Thickness(0);
        }
    }
}
