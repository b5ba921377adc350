/*
 * Runs the main window's screenshot and translation actions and loads the complex subscription
 * status. Hotkey shots first store their mode flags in AppState. They then branch to the
 * browser-plugin path, a multishot capture or a regular screenshot, each handled by the screenshot
 * service. The plugin path needs a config flag and a connected browser websocket before it passes
 * the service a callback that fetches browser text. Subscription loading refreshes remote data,
 * applies it to the UI through UiSafe, and returns an unknown status if anything throws.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using ChatWindow.Localization;
using System;
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Views;

public partial class MainWindow : ProtectedWindow, IModalDialogCursorProtectionOwner
{
    /// <summary>
    /// Acts only on a right-button press over the given button. Marking the event handled means
    /// later handlers on its route skip it.
    /// </summary>
    private async Task AddMultishotOnRightClickAsync(Button button, PointerPressedEventArgs e, bool reviewCode)
    {
        if (_screenShotService == null)
            return;

        PointerPoint pointerPoint = e.GetCurrentPoint(button);
        if (!pointerPoint.Properties.IsRightButtonPressed)
            return;

        e.Handled = true;
        HideResizeHint();
        LogHelper.Log($"[UserAction] Add multishot by right click. reviewCode={reviewCode}");

        await _screenShotService.AddMultishotCaptureAsync(button, reviewCode);
    }

    /// <summary>
    /// The end date is returned only when IsSubscriptionExists is true, so a subscription that was
    /// found but not reported as existing yields (false, null). Any exception yields (null, null),
    /// so callers can tell unknown apart from false.
    /// </summary>
    private async System.Threading.Tasks.Task<SubscriptionAccountStatus> LoadSubscriptionAccountStatusAsync()
    {
        try
        {
            await SubscriptionService.RefreshSubscriptionsAsync(AppState.UserId);

            UserSubscriptionResponse? subscription = SubscriptionService.GetSubscriptionByType(SubscriptionType.COMPLEX);
            bool subscriptionExists = SubscriptionService.IsSubscriptionExists(AppState.UserId, SubscriptionType.COMPLEX);

            UiSafe.Do(this, () => ApplySubscriptionInfo(subscription));
            LogHelper.Log(subscription == null
                ? "[AccountStatus] Complex subscription not found"
                : $"[AccountStatus] Complex subscription loaded. endDate={subscription.EndDate:O}");

            return new SubscriptionAccountStatus(
                subscriptionExists,
                subscriptionExists ? subscription?.EndDate : null);
        }
        catch (Exception exception)
        {
            LogHelper.Log($"[AccountStatus] Subscription load failed: {exception.Message}", exception);
            // On failure the reset-date label shows a placeholder date rather than keeping its
            // previous text.
            UiSafe.Do(this, () => ResetDateText.Text = AudioBalanceTextFormatter.WithLabel(TranslationManager.GetUiTranslation("until_prefix"), "--.--.----"));
            return new SubscriptionAccountStatus(null, null);
        }
    }

    private async Task RunHotkeyShotActionAsync(bool bySelection, bool byPlugin, bool reviewCode, bool addMultishot)
    {
        if (_screenShotService == null)
        {
            LogHelper.Log("[UserAction] Hotkey shot skipped: screenshot service is not ready");
            return;
        }

        LogHelper.Log(
            $"[UserAction] Hotkey shot action. " +
            $"bySelection={bySelection}, byPlugin={byPlugin}, reviewCode={reviewCode}, addMultishot={addMultishot}");
        // The flags are written before any branch, so they are already set when the plugin,
        // multishot or regular path runs.
        AppState.ScreenShotBySelection = bySelection;
        AppState.ScreenShotByPlugin = byPlugin;
        AppState.ScreenShotCodeReview = reviewCode;
        // Code-review actions use the code-review button and all others use the screenshot button.
        // The chosen button is passed to whichever path runs.
        var button = reviewCode ? _codeReviewButton : _screenshotButton;
        // Plugin takes priority over multishot, and multishot over a plain screenshot. For
        // example, byPlugin=true with addMultishot=true runs only the plugin path, and bySelection
        // is ignored on both of those paths.
        if (byPlugin)
        {
            await RunPluginShotActionAsync(button, reviewCode);
            return;
        }

        if (addMultishot)
        {
            await _screenShotService.AddMultishotCaptureAsync(button, reviewCode);
            return;
        }

        await _screenShotService.ProcessScreenShot(button, bySelection, reviewCode);
    }

    /// <summary>
    /// Every early exit calls ResetShotActionState before returning, including the one taken when
    /// the service is missing.
    /// </summary>
    private async Task RunPluginShotActionAsync(Button button, bool reviewCode)
    {
        if (_screenShotService == null)
        {
            ResetShotActionState();
            return;
        }

        if (!AppState.Config.GetBool(nameof(AppSettingsModel.TextChromePluginEnabled), false))
        {
            LogHelper.Log("[UserAction] Browser plugin shot skipped: plugin feature is disabled");
            _chatMessageHandler?.ShowSystemMessage(TranslationManager.GetTranslation("no_browser_plugin_connection"), SystemMessageType.Default);
            ResetShotActionState();
            return;
        }

        RefreshChromeWebSocketService();
        // The refreshed service is copied to a local variable, so the callback uses the same
        // instance whose connection was just checked, even if the field changes later.
        ChromeWebSocketService? chromeWebSocketService = _chromeWebSocketService;
        if (chromeWebSocketService?.IsConnected != true)
        {
            LogHelper.Log("[UserAction] Browser plugin shot skipped: plugin is not connected");
            _chatMessageHandler?.ShowSystemMessage(TranslationManager.GetTranslation("no_browser_plugin_connection"), SystemMessageType.Default);
            ResetShotActionState();
            return;
        }

        await _screenShotService
            .ProcessBrowserTextAsync(
                button,
                reviewCode,
                mode => chromeWebSocketService.GetTextFromBrowserAsync(mode),
                BrowserPluginComplexMode);
    }

    private async Task TranslateLastMessageAsync()
    {
        try
        {
            // Translation needs a selected template with a target language. Without one, only a
            // notice is shown.
            TemplateModel? template = _templateProvider?.GetSelectedTemplateModel();
            if (template is null || string.IsNullOrWhiteSpace(template.RecognizedPhrasesTranslationLanguage))
            {
                _chatMessageHandler?.ShowSystemMessage(TranslationManager.GetUiTranslation("translate_last_not_configured_for_template"));
                return;
            }

            // The cached runtime config is used, and it is reloaded only when none is loaded. With
            // MULTI_LANG speech-to-text, translation is done by forcing an immediate recognition
            // with TranslateFromRecognizeNow set, instead of translating existing chat text.
            if ((AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig()).SttModel == SttModel.MULTI_LANG)
            {
                if (_sttRestService == null)
                    return;

                _chatMessageHandler.TranslateFromRecognizeNow = true;
                _recordingStatusController?.ResetRecordingTimer();
                await _sttRestService.RecognizeNowAsync(_templateProvider).ConfigureAwait(false);
                return;
            }

            // Other models translate the most recent user text. Empty text and text that
            // ShouldTranslateText rejects each get their own notice.
            string? textToTranslate = _chatMessageHandler?.GetFirstUserTextFromEnd();
            if (string.IsNullOrWhiteSpace(textToTranslate))
            {
                _chatMessageHandler?.ShowSystemMessage(TranslationManager.GetUiTranslation("translate_no_messages"));
                return;
            }

            if (_chatMessageHandler?.ShouldTranslateText(textToTranslate) != true)
            {
                _chatMessageHandler?.ShowSystemMessage(TranslationManager.GetUiTranslation("translate_nothing_to_translate"));
                return;
            }

            await _answerProcessor.TranslateRecognizedTextIfNeededAsync(textToTranslate).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            LogHelper.Log($"Translate last message error: {exception}");
            _chatMessageHandler?.ShowSystemMessage(TranslationManager.GetUiTranslation("translate_last_error"));
        }
    }
}
