using Avalonia.Controls;
using Avalonia.Interactivity;
using ChatWindow.Localization;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Recognize;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Chat;

/// <summary>
/// Starts and stops a recognition session from the start buttons: recognition, the billing
/// session and the shared session state. Start views show the state through the "recording"
/// class; they are disabled while a start or stop is under way.
/// </summary>
internal sealed class SessionController
{
    private readonly AvaloniaChatMessageHandler _chatMessageHandler;
    private readonly RecordingStatusController _recordingStatusController;
    /// <summary>
    /// Views flagged IgnoreEnabledState keep their own IsEnabled. Only their "recording" class
    /// follows the session.
    /// </summary>
    private readonly List<(Button Button, Control Indicator, bool IgnoreEnabledState)> _startViews = [];
    private readonly BillingClient _billingClient = new();
    /// <summary>
    /// Serializes StartAsync and StopAsync. Both recheck the session state once they hold it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private RecognizeService? _recognizeService;
    /// <summary>
    /// Set only while the gate is held. Clicks that arrive meanwhile are dropped, not queued.
    /// </summary>
    private bool _busy;

    public SessionController(
        AnswerProcessor answerProcessor,
        AvaloniaChatMessageHandler chatMessageHandler,
        ITemplateProvider templateProvider,
        Button toggleStartButton,
        Control toggleStartIndicator,
        Button primaryActionButton,
        RecordingStatusController recordingStatusController,
        TextBlock resizeHintText)
    {
        _chatMessageHandler = chatMessageHandler;
        _recordingStatusController = recordingStatusController;
        AddStartView(toggleStartButton, toggleStartIndicator);
    }

    /// <summary>Raised after a session started; handlers run one after another.</summary>
    public event Func<Task>? Started;

    public event Func<Task>? StartedError;

    public event Func<Task>? Stopped;

    public void AddStartView(Button button, Control indicator, bool ignoreEnabledState = false)
    {
        _startViews.Add((button, indicator, ignoreEnabledState));
        UpdateViews();
    }

    public void SetRecognizeService(RecognizeService recognizeService)
    {
        _recognizeService = recognizeService;
    }

    public void HandleToggleStart(Button source, RoutedEventArgs e)
    {
        // Marked handled even when the click is ignored, so it goes no further.
        e.Handled = true;
        if (_busy)
        {
            LogHelper.Log("[SessionController] Toggle ignored: start or stop in progress");
            return;
        }

        // Start or stop is chosen from the state when the task runs. A start that finds a session
        // already running returns without effect.
        SafeTask.FireAndForget(
            () => AppState.SessionInProgress
                ? StopAsync(true, "Остановка сессии пользователем")
                : StartAsync(),
            "SessionController.HandleToggleStart");
    }

    public async Task StartAsync()
    {
        if (_recognizeService is null)
        {
            // Without a recognizer nothing happens and no event is raised.
            return;
        }

        await _gate.WaitAsync().ConfigureAwait(false);
        var started = false;
        try
        {
            if (AppState.SessionInProgress)
            {
                // Returning here skips the events too. The finally block still releases the gate.
                return;
            }

            SetBusy(true);
            // Local time to the second, so two starts within the same second get the same id.
            AppState.SessionId = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            AppState.Stopwatch.Reset();
            LogHelper.Log("[SessionController] Starting session " + AppState.SessionId);
            started = await _recognizeService.StartAsync().ConfigureAwait(false);
            if (started)
            {
                // Billing opens only after recognition reports success.
                AppState.SessionInProgress = true;
                await _billingClient.StartSessionAsync(AppState.UserId, AppState.RuntimeConfig.SttModel).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Log("[SessionController] Session start failed: " + ex.Message, ex);
            _chatMessageHandler.ShowSystemMessage(
                TranslationManager.GetUiTranslation("error_voice_recognition") + ": " + ex.Message,
                SystemMessageType.Error);
            started = false;
        }
        finally
        {
            // This also refreshes the "recording" class from the new session state.
            SetBusy(false);
            _gate.Release();
        }

        // Events are raised after the gate is released, so a handler may call StartAsync or
        // StopAsync without waiting on itself. A false result without an exception raises
        // StartedError but shows no message.
        await RaiseAsync(started ? Started : StartedError).ConfigureAwait(false);
    }

    /// <summary>
    /// stopMicrophone is passed on as a manual stop: recognition then reports the session closed
    /// by the user. Other stops (balance, errors) show their reason only in the log.
    /// </summary>
    public async Task StopAsync(bool stopMicrophone, string reason)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Runs when either flag shows activity, so a recognizer left running without a session
            // is still stopped.
            if (!AppState.SessionInProgress && _recognizeService?.IsRecognizing != true)
            {
                return;
            }

            SetBusy(true);
            LogHelper.Log($"[SessionController] Stopping session. manual={stopMicrophone}, reason={reason}");
            // Cleared first, so the state reads stopped even if a later step throws.
            AppState.SessionInProgress = false;
            AppState.Stopwatch.Stop();
            if (_recognizeService is not null)
            {
                // If any step from here on throws, the remaining steps are skipped. Stopped is
                // still raised.
                await _recognizeService.StopAsync(stopMicrophone).ConfigureAwait(false);
            }

            _recordingStatusController.HideRecordingStatus();
            _chatMessageHandler.SaveChatHistory();
            await _billingClient.EndSessionAsync(AppState.UserId, AppState.ApplicationMode, Const.VERSION).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogHelper.Log("[SessionController] Session stop failed: " + ex.Message, ex);
        }
        finally
        {
            SetBusy(false);
            _gate.Release();
        }

        await RaiseAsync(Stopped).ConfigureAwait(false);
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        UpdateViews();
    }

    private void UpdateViews()
    {
        var running = AppState.SessionInProgress;
        // Read once, so every view gets the same pair even if the action runs later.
        var busy = _busy;
        foreach (var (button, indicator, ignoreEnabledState) in _startViews)
        {
            UiSafe.Do(button, () =>
            {
                if (!ignoreEnabledState)
                {
                    button.IsEnabled = !busy;
                }

                button.Classes.Set("recording", running);
                indicator.Classes.Set("recording", running);
            });
        }
    }

    private static async Task RaiseAsync(Func<Task>? handlers)
    {
        if (handlers is null)
        {
            return;
        }

        // Each handler is awaited in turn. Invoking the multicast delegate directly would await
        // only the last handler's task. A failing handler is logged and the next one still runs.
        foreach (var handler in handlers.GetInvocationList().Cast<Func<Task>>())
        {
            try
            {
                await handler().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogHelper.Log("[SessionController] Session event handler failed: " + ex.Message, ex);
            }
        }
    }
}
