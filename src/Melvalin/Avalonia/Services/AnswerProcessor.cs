/*
 * Streams an AI answer into the chat and splits the streamed text into plain-text messages and
 * fenced code-block messages, and separately translates recognized speech into a chat message. The
 * index-based entry point picks the question and its history, then hands them to the full
 * overload, which attaches any pending multi-shot screenshots, limits ordinary answers to two at
 * once, builds the payload and streams chunks into a callback. Each chunk is parsed character by
 * character into a per-request AnswerState, with fence state carried across chunk boundaries, and
 * is pushed to the UI at most once per throttle interval. When the stream ends, the held-back
 * remainder is flushed through UiSafe.DoAndWaitAsync. Screenshot and code-review answers share
 * AppState.ShotAnswerCts, so starting one cancels the previous one.
 */
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Threading;
using ChatWindow.Localization;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.ScreenShot;
using System.Text;

namespace Melvalin.Avalonia.Services;

internal sealed class AnswerProcessor : IDisposable
{
    private readonly AvaloniaChatMessageHandler _chatMessageHandler;
    private readonly ITemplateProvider _templateProvider;
    /// <summary>
    /// Not readonly because the streaming overload disposes and recreates any service that is not
    /// the REST one before each request.
    /// </summary>
    private IAnswerService _answerService;

    /// <summary>
    /// Count of ordinary (non-screenshot, non-review) answers in flight, read by IsProcessing; it
    /// moves with Interlocked alongside the semaphore below.
    /// </summary>
    private int _activeNormalAnswerCount;
    /// <summary>
    /// Lets at most two ordinary answers stream at the same time; a third caller waits
    /// asynchronously until one of them releases its slot in the finally block.
    /// </summary>
    private readonly SemaphoreSlim _normalAnswerSemaphore = new(2, 2);

    /// <summary>
    /// Index of the question last passed to the index overload; -1 means none, and Reset puts it
    /// back so the same index can be answered again.
    /// </summary>
    private int _lastQuestionIndexForAnswer = -1;

    public AnswerProcessor(AvaloniaChatMessageHandler chatMessageHandler, ITemplateProvider templateProvider)
    {
        _chatMessageHandler = chatMessageHandler;
        _templateProvider = templateProvider;
        _answerService = AnswerServiceFactory.Create(templateProvider);
    }

    /// <summary>
    /// Only ordinary answers count here, so a screenshot or code-review answer that is still
    /// streaming leaves this false.
    /// </summary>
    public bool IsProcessing => Volatile.Read(ref _activeNormalAnswerCount) > 0;

    public ITemplateProvider TemplateProvider => _templateProvider;

    /// <summary>
    /// Returns silently for blank text, a missing template, a template without a translation
    /// language, or when the handler declines the text; otherwise it shows a placeholder and later
    /// replaces it with the translation, a failure text or an error text. The outer catch keeps
    /// every exception away from the caller.
    /// </summary>
    public async Task TranslateRecognizedTextIfNeededAsync(string recognizedText)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(recognizedText))
                return;

            var template = _templateProvider.GetSelectedTemplateModel();
            if (template == null || string.IsNullOrWhiteSpace(template.RecognizedPhrasesTranslationLanguage))
                return;

            if (!_chatMessageHandler.ShouldTranslateText(recognizedText))
                return;

            LogHelper.Log($"recognizedText = {recognizedText}");

            var translatingMessage = _chatMessageHandler.AddMessageToChat(
                TranslationManager.GetUiTranslation("translate_in_progress"),
                ChatRole.TRANSLATE,
                addToHistory: false);

            try
            {
                AnswerRequestRestService? transientRestService = null;
                // Reuses the shared service when it is the REST one; otherwise it creates a
                // temporary one that the finally below disposes, so the shared service is never
                // disposed here.
                AnswerRequestRestService restService = _answerService as AnswerRequestRestService
                    ?? (transientRestService = new AnswerRequestRestService(_templateProvider));

                try
                {
                    var history = _chatMessageHandler.GetUserHistoryForTranslation();
                    var translatedText = await restService.TranslateRecognizedTextAsync(recognizedText, history).ConfigureAwait(false);

                    if (!string.IsNullOrWhiteSpace(translatedText))
                    {
                        _chatMessageHandler.UpdateMessage(translatingMessage, translatedText, false, ChatRole.TRANSLATE);
                        // The placeholder was added with addToHistory false, so the translation is
                        // written to history separately, and the source text is recorded in the
                        // handler.
                        _chatMessageHandler.AddMessageToHistoryOnly(translatedText, ChatRole.TRANSLATE);
                        _chatMessageHandler.SetLastTranslatedText(recognizedText);
                    }
                    else
                    {
                        _chatMessageHandler.UpdateMessage(
                            translatingMessage,
                            TranslationManager.GetUiTranslation("translate_failed"),
                            false,
                            ChatRole.TRANSLATE);
                    }
                }
                finally
                {
                    transientRestService?.Dispose();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Log($"Error requesting recognized text translation: {ex}");
                _chatMessageHandler.UpdateMessage(
                    translatingMessage,
                    TranslationManager.GetUiTranslation("translate_error"),
                    false,
                    ChatRole.TRANSLATE);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Log($"Failed to process recognized text translation: {ex}");
        }
    }

    public void WarmUp()
    {
        if (_answerService is AnswerRequestRestService)
            LogHelper.Log("AnswerProcessor warm-up skipped in Avalonia port");
    }

    public async Task ProcessAnswerStreamAsync(
        int currentQuestionIndex,
        bool manualRequest = false,
        bool? useKnowledge = null,
        bool fromInputLine = false,
        bool advisorRequest = false,
        bool automaticRequest = false)
    {
        if (currentQuestionIndex < 0)
            return;

        // Automatic calls for the same index as the previous call are dropped, while manual
        // requests always pass; the index is stored before the first await, so a second call for
        // the same index that arrives during the stream is dropped too.
        if (!manualRequest && _lastQuestionIndexForAnswer == currentQuestionIndex)
            return;

        _lastQuestionIndexForAnswer = currentQuestionIndex;

        // The history length depends on whether a screenshot multi-shot is still pending; see
        // ResolveHistorySizeForCurrentQuestion.
        var historySize = ResolveHistorySizeForCurrentQuestion(AppState.RuntimeConfig.SttModel, AppState.ScreenShotService);
        var chatHistory = _chatMessageHandler.GetHistoryBefore(currentQuestionIndex, historySize);
        var question = _chatMessageHandler.GetChatMessageByIndex(currentQuestionIndex);
        await ProcessAnswerStreamAsync(chatHistory, question, manualRequest, false, false, false, useKnowledge, fromInputLine, advisorRequest, automaticRequest).ConfigureAwait(false);
    }

    /// <summary>
    /// A null state counts as nothing pending and yields the effective history size for the model.
    /// </summary>
    internal static int ResolveHistorySizeForCurrentQuestion(SttModel sttModel, IMultiShotRequestState? multiShotRequestState)
    {
        if (multiShotRequestState == null || !multiShotRequestState.HasPendingMultiShotRequest)
            return GlobalServerConfig.Instance.GetEffectiveHistorySize(sttModel);

        // При текущем screenshot-мультишоте используем лимит скриншотов, а не выбранный vision-модели.
        return GlobalServerConfig.Instance.GetScreenShotHistorySize(sttModel);
    }

    public async Task ProcessAnswerStreamAsync(
        List<ChatHistoryMessage> chatHistory,
        string question,
        bool manualRequest,
        bool screenShot = false,
        bool retryQuestion = false,
        bool reviewCode = false,
        bool? useKnowledge = null,
        bool fromInputLine = false,
        bool advisorRequest = false,
        bool automaticRequest = false)
    {
        // Completing multi-shot mode attaches the pending screenshots to this request: Item1 says
        // whether any were attached, and if so Item2 replaces the caller's reviewCode. On failure
        // the request goes on with the caller's flags.
        var attachedMultiShotsToCurrentRequest = false;
        try
        {
            var multiShotCompletion = AppState.ScreenShotService?.CompleteMultiShotModeForExternalRequest();
            attachedMultiShotsToCurrentRequest = multiShotCompletion?.Item1 ?? false;
            if (attachedMultiShotsToCurrentRequest)
                reviewCode = multiShotCompletion?.Item2 ?? false;
        }
        catch (Exception ex)
        {
            LogHelper.Log("Не удалось завершить режим мультишотов для текущего запроса: " + ex.Message);
        }

        // For example, screenShot false but attached shots true gives effectiveScreenShot true, so
        // the request is not ordinary and skips the semaphore.
        var effectiveScreenShot = screenShot || attachedMultiShotsToCurrentRequest;
        var isNormalRequest = !effectiveScreenShot && !reviewCode;

        if (isNormalRequest)
        {
            // The wait happens before the try below, and the matching release is in that try's
            // finally.
            await _normalAnswerSemaphore.WaitAsync().ConfigureAwait(false);
            Interlocked.Increment(ref _activeNormalAnswerCount);
        }

        CancellationTokenSource currentCts;
        if (effectiveScreenShot || reviewCode)
        {
            // Cancels the previous screenshot or review answer and publishes a new shared source,
            // so only the newest one keeps streaming; ordinary answers get a source that only this
            // call holds.
            AppState.ShotAnswerCts?.Cancel();
            AppState.ShotAnswerCts = new CancellationTokenSource();
            currentCts = AppState.ShotAnswerCts;
        }
        else
        {
            currentCts = new CancellationTokenSource();
        }

        var answerReceptionStarted = false;
        try
        {
            // Without a subscription the call returns here; the finally still releases the
            // semaphore but skips FinishAnswerReception, because reception has not begun.
            if (!SubscriptionService.IsSubscriptionExists(AppState.UserId, SubscriptionType.COMPLEX))
            {
                _chatMessageHandler.ShowSystemMessage(
                    TranslationManager.GetUiTranslation("answer_impossible_no_subscription"),
                    SystemMessageType.Default);
                return;
            }

            _chatMessageHandler.BeginAnswerReception();
            // This flag pairs FinishAnswerReception in the finally with BeginAnswerReception only
            // when that call actually ran.
            answerReceptionStarted = true;

            // The placeholder bubble created here becomes NormalMessage; the parser later turns it
            // into the first text message or removes it when the answer opens with code.
            var state = new AnswerState
            {
                Shot = effectiveScreenShot || reviewCode,
                ManualRequest = manualRequest,
                AutomaticRequest = automaticRequest,
                NormalMessage = _chatMessageHandler.BeginAnswerMessage(
                    effectiveScreenShot ? Const.REQUEST_SHOT_PLACEHOLDER : Const.REQUEST_ANSWER_PLACEHOLDER,
                    manualRequest,
                    automaticRequest)
            };

            TeleprompterManager.Disabled = false;
            // The REST service lives across requests, and any other service kind is rebuilt for
            // each request.
            if (_answerService is not AnswerRequestRestService)
            {
                (_answerService as IDisposable)?.Dispose();
                _answerService = AnswerServiceFactory.Create(_templateProvider);
            }

            if (AppState.RuntimeConfig.SaveRequestHistory)
                SaveRequestHistory(chatHistory, question);

            // A manual request that is neither from the input line nor already advisory becomes an
            // advisor request when the last chat message, translations included, has the candidate
            // role.
            if (manualRequest && !advisorRequest && !fromInputLine)
            {
                var lastMessage = _chatMessageHandler.GetLastMessageIncludingTranslate();
                if (lastMessage?.Role == ChatRole.CANDIDATE)
                    advisorRequest = true;
            }

            var jsonPayload = AnswerRequestPayloadBuilder.BuildPayload(
                _templateProvider,
                question,
                manualRequest,
                retryQuestion,
                chatHistory,
                reviewCode,
                effectiveScreenShot,
                false,
                useKnowledge,
                fromInputLine,
                advisorRequest);

            var requestStartTime = DateTime.UtcNow;
            var firstChunkReceived = false;
            var finalFullText = new StringBuilder();
            // The throttle interval comes from server config, in milliseconds.
            var throttleInterval = TimeSpan.FromMilliseconds(GlobalServerConfig.Instance.Config.ThrottleWPF);

            // Chunk callback: it ignores empty chunks and anything after cancellation, logs time
            // to first byte once, and keeps the full raw text for history. When the raw text
            // starts with the no-question marker, it removes the placeholder and renders nothing.
            var onResponseChunkAction = new Action<string, string>(
                (_, chunk) =>
                {
                    if (currentCts.Token.IsCancellationRequested || string.IsNullOrEmpty(chunk))
                        return;

                    if (!firstChunkReceived)
                    {
                        firstChunkReceived = true;
                        var timeToFirstByte = DateTime.UtcNow - requestStartTime;
                        LogHelper.Log($"[Time to first byte] REST: {timeToFirstByte.TotalMilliseconds:F0} ms");
                    }

                    finalFullText.Append(chunk);

                    // The length test skips building the full string until enough characters have
                    // arrived to hold the marker.
                    if (finalFullText.Length >= Const.REQUEST_NO_QUESTION.Length &&
                        finalFullText.ToString().StartsWith(Const.REQUEST_NO_QUESTION, StringComparison.Ordinal))
                    {
                        LogHelper.Log("AI answer not received. Reason: " + finalFullText);
                        _chatMessageHandler.RemoveMessage(state.NormalMessage);
                        return;
                    }

                    AppendAndParseChunkIntoSegments(state, chunk, true, throttleInterval);
                });

            try
            {
                await _answerService.StreamAnswerAsync(
                    _chatMessageHandler,
                    jsonPayload,
                    effectiveScreenShot,
                    reviewCode,
                    onResponseChunkAction,
                    currentCts.Token).ConfigureAwait(false);

                // The stream can end normally after cancellation; if no real content was shown,
                // the placeholder is removed so that no empty bubble remains.
                if (currentCts.Token.IsCancellationRequested)
                {
                    LogHelper.Log("Answer request cancelled by user (after stream finished)");
                    if (!state.StartedRealContent)
                    {
                        if (state.NormalMessage != null)
                            _chatMessageHandler.RemoveMessage(state.NormalMessage);
                    }

                    return;
                }
            }
            catch (OperationCanceledException) when (currentCts.Token.IsCancellationRequested)
            {
                LogHelper.Log("Answer request cancelled by user");
                if (!state.StartedRealContent)
                {
                    if (state.NormalMessage != null)
                        _chatMessageHandler.RemoveMessage(state.NormalMessage);
                }

                return;
            }
            catch (Exception ex) when (_answerService is AnswerRequestRestService && !currentCts.Token.IsCancellationRequested)
            {
                LogHelper.Log("REST answer failed: " + ex.Message);
                _chatMessageHandler.ShowSystemMessage(TranslationManager.GetUiTranslation("error_voice_recognition") + ": " + ex.Message,
                    SystemMessageType.Error);
                await ClientErrorReporter.SendClientErrorAsync(
                    AppState.UserId,
                    Const.PREFIX_ANSWER_ERROR + " REST: " + ex.Message + ". Payload: " + jsonPayload).ConfigureAwait(false);
                return;
            }

            // Renders text held back by throttling and shows any still-open code block as closed.
            await FlushPendingAsync(state, currentCts.Token).ConfigureAwait(false);

            var finalAnswer = finalFullText.ToString();
            LogHelper.Log($"[Client full received answer] length={finalAnswer.Length}{Environment.NewLine}{finalAnswer}");

            // Only a non-empty answer that does not start with the no-question marker goes into
            // history.
            if (!string.IsNullOrEmpty(finalAnswer) &&
                !finalAnswer.StartsWith(Const.REQUEST_NO_QUESTION, StringComparison.Ordinal))
            {
                _chatMessageHandler.AddMessageToHistoryOnly(finalAnswer, ChatRole.ASSISTANT);
                LogHelper.Log($"[Final answer] length={finalAnswer.Length}");
            }

            // Chat history is written to disk here only while no session is in progress.
            if (!AppState.SessionInProgress)
                _chatMessageHandler.SaveChatHistory();

            // Screenshot answers are never logged as question context.
            if (!effectiveScreenShot)
                SaveQuestion(chatHistory, question, finalAnswer);
        }
        finally
        {
            // Screenshots attached from multi-shot mode are cleared after one use.
            if (attachedMultiShotsToCurrentRequest)
            {
                AppState.LastScreenShotBytesBatch.Clear();
                AppState.LastScreenShotBytes = null;
            }

            // The current shared source stays alive so the next screenshot request can cancel it;
            // a private source, or a shared one that a newer request already replaced, is disposed
            // here.
            if (!ReferenceEquals(currentCts, AppState.ShotAnswerCts))
                currentCts.Dispose();

            if (isNormalRequest)
            {
                // Decrement before release mirrors increment after wait, so IsProcessing never
                // counts a slot that has been given back.
                Interlocked.Decrement(ref _activeNormalAnswerCount);
                _normalAnswerSemaphore.Release();
            }

            if (answerReceptionStarted)
                _chatMessageHandler.FinishAnswerReception();
        }
    }

    public void Reset()
    {
        _lastQuestionIndexForAnswer = -1;
    }

    public void Dispose()
    {
        (_answerService as IDisposable)?.Dispose();
        _normalAnswerSemaphore.Dispose();
    }

    /// <summary>
    /// Character-level state machine whose state survives between chunks: backticks are counted in
    /// BacktickRun and resolved at the next non-backtick character by HandleBackticks, and a fence
    /// language line is collected in PendingLang until a newline arrives. Each call ends with a
    /// throttled UI update.
    /// </summary>
    private void AppendAndParseChunkIntoSegments(
        AnswerState state,
        string chunk,
        bool useThrottling,
        TimeSpan throttleInterval)
    {
        for (var i = 0; i < chunk.Length; i++)
        {
            // Resumes a fence language line that an earlier chunk left unfinished.
            if (state.PendingLang != null)
            {
                var j = i;
                while (j < chunk.Length)
                {
                    var c = chunk[j];
                    if (c == '\n' || c == '\r')
                        break;

                    state.PendingLang.Append(c);
                    j++;
                }

                // There is still no newline in this chunk, so collection continues in the next
                // chunk; only the UI update runs now.
                if (j >= chunk.Length)
                {
                    ApplyUiUpdate(state, useThrottling, throttleInterval);
                    return;
                }

                var rawLang = state.PendingLang.ToString();
                var lang = rawLang.Trim();
                state.PendingLang = null;

                // The language must be one token of letters, digits, _, + or -, for example
                // "csharp" or "c++"; "see below" has a space, so the backticks and the raw line go
                // back into the text.
                if (string.IsNullOrEmpty(lang) || !Regex.IsMatch(lang, @"^[a-zA-Z0-9_+\-]+$"))
                {
                    state.CurrentText.Append("```");
                    state.CurrentText.Append(rawLang);
                    // Setting i to j - 1 makes the loop's i++ land on the newline, which is then
                    // appended normally; in a code segment NormalizeBlock trims it away again.
                    i = j - 1;
                }
                else
                {
                    // Text before the fence is rendered first, so its message appears above the
                    // new code message.
                    ForceApplyTextNow(state);

                    state.CurrentKind = SegmentKind.Code;
                    state.CurrentCodeLang = lang;
                    state.CurrentCode.Clear();
                    state.CodeMessage = null;
                    state.NeedNewCodeMessage = true;
                    i = j - 1;
                }

                continue;
            }

            var ch = chunk[i];

            // Backticks are counted instead of appended; a run that ends a chunk carries over and
            // is resolved in the next one.
            if (ch == '`')
            {
                state.BacktickRun++;
                continue;
            }

            if (state.BacktickRun > 0)
            {
                // The index goes by ref so that an opening fence can consume its language line
                // from this chunk.
                HandleBackticks(state, state.BacktickRun, ch, ref i, chunk);
                state.BacktickRun = 0;
                continue;
            }

            AppendCharToCurrent(state, ch);
        }

        ApplyUiUpdate(state, useThrottling, throttleInterval);
    }

    /// <summary>
    /// A run of three or more opens a fence in text and closes one in code, and longer runs act
    /// like three; shorter runs are written literally, followed by the character that ended the
    /// run.
    /// </summary>
    private void HandleBackticks(
        AnswerState state,
        int count,
        char nextNonBacktickChar,
        ref int index,
        string chunk)
    {
        const int requiredOpeningFence = 3;

        if (count >= requiredOpeningFence)
        {
            if (state.CurrentKind == SegmentKind.Text)
            {
                // A fence followed directly by a newline has no language, so it stays literal
                // text; for example "```\n" is shown as-is.
                if (nextNonBacktickChar is '\n' or '\r')
                {
                    state.CurrentText.Append("```");
                    AppendCharToCurrent(state, nextNonBacktickChar);
                    return;
                }

                // Collection starts at index, which is the character that ended the run, so for
                // "```py\n" it gathers "py".
                var langBuilder = state.PendingLang ?? new StringBuilder();
                state.PendingLang ??= langBuilder;

                var j = index;
                var foundNewline = false;

                while (j < chunk.Length)
                {
                    var c = chunk[j];
                    if (c == '\n' || c == '\r')
                    {
                        foundNewline = true;
                        break;
                    }

                    langBuilder.Append(c);
                    j++;
                }

                // No newline in this chunk: the partial language stays in PendingLang, and moving
                // index to the last position ends the outer loop, so the next chunk resumes in its
                // PendingLang branch.
                if (!foundNewline)
                {
                    index = chunk.Length - 1;
                    return;
                }

                var lang = langBuilder.ToString().Trim();
                state.PendingLang = null;

                if (string.IsNullOrEmpty(lang) || !Regex.IsMatch(lang, @"^[a-zA-Z0-9_+\-]+$"))
                {
                    state.CurrentText.Append("```");
                    state.CurrentText.Append(langBuilder.ToString());
                    index = j - 1;
                }
                else
                {
                    ForceApplyTextNow(state);

                    state.CurrentKind = SegmentKind.Code;
                    state.CurrentCodeLang = lang;
                    state.CurrentCode.Clear();
                    state.CodeMessage = null;
                    state.NeedNewCodeMessage = true;
                    index = j - 1;
                }

                return;
            }

            // Closing fence: the block is rendered closed, a new text segment begins with the
            // character after the fence, and the next text goes into a new bubble below the code.
            ForceApplyCodeNow(state, true);

            state.CurrentKind = SegmentKind.Text;
            state.CurrentCodeLang = null;
            state.CurrentText.Clear();
            state.NeedNewTextMessage = true;
            AppendCharToCurrent(state, nextNonBacktickChar);
            return;
        }

        // For example, inline `x` arrives as a run of 1 followed by 'x', and both characters are
        // appended as text.
        for (var i = 0; i < count; i++)
            AppendCharToCurrent(state, '`');

        AppendCharToCurrent(state, nextNonBacktickChar);
    }

    private static void AppendCharToCurrent(AnswerState state, char c)
    {
        if (state.CurrentKind == SegmentKind.Text)
        {
            state.CurrentText.Append(c);
            return;
        }

        state.CurrentCode.Append(c);
    }

    /// <summary>
    /// The first real text clears the placeholder's content and makes it an assistant message, once
    /// per answer.
    /// </summary>
    private void StartRealContentIfNeeded(AnswerState state)
    {
        if (state.StartedRealContent)
            return;

        state.StartedRealContent = true;

        if (state.NormalMessage != null)
            _chatMessageHandler.UpdateMessage(state.NormalMessage, "", state.Shot, ChatRole.ASSISTANT, state.ManualRequest);
    }

    /// <summary>
    /// Runs when an answer starts with code: the placeholder bubble is dropped because code gets
    /// its own message, and StartedRealContent is set so cancellation handling will not remove
    /// anything again.
    /// </summary>
    private void RemovePlaceholderIfNeeded(AnswerState state)
    {
        if (state.PlaceholderRemoved)
            return;

        if (state.NormalMessage != null)
        {
            _chatMessageHandler.RemoveMessage(state.NormalMessage);
            state.NormalMessage = null;
        }

        state.PlaceholderRemoved = true;
        state.StartedRealContent = true;
    }

    /// <summary>
    /// Re-renders the whole trimmed text segment, not just the newest chunk, and skips segments
    /// that are only whitespace; a new message is started after a code block or when the
    /// placeholder is gone.
    /// </summary>
    private void ForceApplyTextNow(AnswerState state)
    {
        var text = NormalizeBlock(state.CurrentText.ToString());
        if (string.IsNullOrEmpty(text))
            return;

        StartRealContentIfNeeded(state);

        if (state.NeedNewTextMessage)
        {
            state.NormalMessage = _chatMessageHandler.BeginAnswerMessage("", state.ManualRequest, state.AutomaticRequest);
            state.NeedNewTextMessage = false;
        }
        if (state.NormalMessage == null)
            state.NormalMessage = _chatMessageHandler.BeginAnswerMessage("", state.ManualRequest, state.AutomaticRequest);
        _chatMessageHandler.UpdateMessage(state.NormalMessage, text, state.Shot, ChatRole.ASSISTANT, state.ManualRequest);

        state.LastAppliedAt = DateTime.UtcNow;
        state.PendingText = "";
    }

    /// <summary>
    /// Re-renders the full fenced markdown each time; the first render of a block creates its code
    /// message and later renders update it. closed adds the closing fence.
    /// </summary>
    private void ForceApplyCodeNow(AnswerState state, bool closed)
    {
        var code = NormalizeBlock(state.CurrentCode.ToString());
        if (string.IsNullOrEmpty(code))
            return;

        if (!state.StartedRealContent)
            RemovePlaceholderIfNeeded(state);

        var fullMarkdown = BuildMarkdownFence(state.CurrentCodeLang, code, closed);

        if (state.NeedNewCodeMessage || state.CodeMessage == null)
        {
            // Language detection is given the fenced markdown, not the bare code.
            state.CodeMessage = _chatMessageHandler.BeginCodeMessage(fullMarkdown, DetectCodeLanguage(fullMarkdown), ChatRole.ASSISTANT, state.ManualRequest);
            state.NeedNewCodeMessage = false;
        }
        else
        {
            _chatMessageHandler.UpdateCodeMessage(state.CodeMessage, fullMarkdown, state.Shot, state.ManualRequest);
        }

        state.LastAppliedAt = DateTime.UtcNow;
        state.PendingCode = "";
    }

    /// <summary>
    /// Inside the interval only a snapshot is saved for the final flush; for example, with 100 ms
    /// and a last render 40 ms ago, nothing is drawn now.
    /// </summary>
    private void ApplyUiUpdate(AnswerState state, bool useThrottling, TimeSpan throttleInterval)
    {
        var now = DateTime.UtcNow;

        if (useThrottling && now - state.LastAppliedAt < throttleInterval)
        {
            if (state.CurrentKind == SegmentKind.Text)
                state.PendingText = state.CurrentText.ToString();
            else
                state.PendingCode = state.CurrentCode.ToString();

            return;
        }

        if (state.CurrentKind == SegmentKind.Text)
        {
            ForceApplyTextNow(state);
            return;
        }

        ForceApplyCodeNow(state, false);
    }

    /// <summary>
    /// Any remaining backtick run is emitted literally, unless it closes an open code block. A code
    /// block still open at the end of the stream is shown as closed.
    /// </summary>
    private void FlushPending(AnswerState state)
    {
        if (state.BacktickRun > 0)
        {
            if (state.CurrentKind != SegmentKind.Code || state.BacktickRun < 3)
                for (var i = 0; i < state.BacktickRun; i++)
                    AppendCharToCurrent(state, '`');
            state.BacktickRun = 0;
        }

        // The final render uses the last throttled snapshot when one exists.
        if (state.CurrentKind == SegmentKind.Text)
        {
            if (!string.IsNullOrEmpty(state.PendingText))
            {
                state.CurrentText.Clear();
                state.CurrentText.Append(state.PendingText);
                state.PendingText = "";
            }

            ForceApplyTextNow(state);
            return;
        }

        if (!string.IsNullOrEmpty(state.PendingCode))
        {
            state.CurrentCode.Clear();
            state.CurrentCode.Append(state.PendingCode);
            state.PendingCode = "";
        }

        ForceApplyCodeNow(state, true);
    }

    /// <summary>
    /// The token is passed on to UiSafe.DoAndWaitAsync together with the flush.
    /// </summary>
    private Task FlushPendingAsync(AnswerState state, CancellationToken cancellationToken)
    {
        return UiSafe.DoAndWaitAsync(() => FlushPending(state), cancellationToken: cancellationToken);
    }

    private static string NormalizeBlock(string text)
    {
        // Trimming drops the newline after a fence's language line and the one before its closing
        // fence.
        return text.Trim();
    }

    /// <summary>
    /// A blank language becomes "text"; for example ("py", "x=1", false) gives "```py\nx=1" without
    /// a closing fence.
    /// </summary>
    private static string BuildMarkdownFence(string lang, string code, bool closed)
    {
        var safeLang = string.IsNullOrWhiteSpace(lang) ? "text" : lang.Trim();
        return closed
            ? "```" + safeLang + "\n" + code + "\n```"
            : "```" + safeLang + "\n" + code;
    }

    /// <summary>
    /// Uses CodeBlockParser's language unless it is "text", then checks keywords in a fixed order:
    /// Python, JavaScript, Java, and C# as the fallback; "import os" therefore gives Python before
    /// any JavaScript check.
    /// </summary>
    private static string DetectCodeLanguage(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return "C#";

        var detected = CodeBlockParser.Parse(code).Language;
        if (!string.Equals(detected, "text", StringComparison.OrdinalIgnoreCase))
            return detected;

        if (code.Contains("def ", StringComparison.Ordinal) ||
            code.Contains("import ", StringComparison.Ordinal) ||
            code.Contains("print(", StringComparison.Ordinal))
            return "Python";

        if (code.Contains("function", StringComparison.Ordinal) ||
            code.Contains("let ", StringComparison.Ordinal) ||
            code.Contains("const ", StringComparison.Ordinal))
            return "JavaScript";

        if (code.Contains("public class", StringComparison.Ordinal) ||
            code.Contains("System.out.println", StringComparison.Ordinal))
            return "Java";

        return "C#";
    }

    /// <summary>
    /// The file is overwritten, not appended, so it only ever holds the latest request; failures
    /// are logged and ignored.
    /// </summary>
    private static void SaveRequestHistory(List<ChatHistoryMessage> chatHistory, string question)
    {
        try
        {
            var dir = Path.GetDirectoryName(UserDataPaths.RequestHistoryFilePath);
            if (!string.IsNullOrEmpty(dir))
                UserDataPaths.CreateDirectory(dir);

            using var writer = new StreamWriter(UserDataPaths.RequestHistoryFilePath, false, System.Text.Encoding.UTF8);
            writer.WriteLine($"Запрос: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            writer.WriteLine("Вопрос: " + question);
            writer.WriteLine();
            writer.WriteLine("=== История чата ===");
            foreach (var msg in chatHistory)
                writer.WriteLine(ChatRoleHelper.GetHistoryRoleName(msg.Role) + ": " + msg.Content);
        }
        catch (Exception ex)
        {
            LogHelper.Log("Save request history failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs only when LogQuestionContext is enabled, and appends to one file per session id, using
    /// "unknown_session" when there is none.
    /// </summary>
    private static void SaveQuestion(List<ChatHistoryMessage> chatHistory, string question, string finalAnswer)
    {
        if (!AppState.Config.GetBool("LogQuestionContext", false))
            return;

        try
        {
            // Only an exact match with the marker is skipped.
            if (string.Equals(Const.REQUEST_NO_QUESTION, finalAnswer, StringComparison.Ordinal))
                return;

            UserDataPaths.CreateDirectory(UserDataPaths.QuestionContextDirectory);

            var fileName = string.IsNullOrEmpty(AppState.SessionId) ? "unknown_session" : AppState.SessionId;
            var filePath = Path.Combine(UserDataPaths.QuestionContextDirectory, fileName + ".txt");

            using var writer = new StreamWriter(filePath, true, System.Text.Encoding.UTF8);
            writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            writer.WriteLine("=== Chat History ===");
            foreach (var msg in chatHistory)
                writer.WriteLine($"{msg.Role}: {msg.Content}");

            writer.WriteLine();
            writer.WriteLine("=== Question ===");
            writer.WriteLine(question);
            writer.WriteLine();
            writer.WriteLine("=== Final Answer ===");
            writer.WriteLine(finalAnswer);
            writer.WriteLine();
            writer.WriteLine("-----------------------------------------------------------------");
        }
        catch (Exception ex)
        {
            LogHelper.Log("Save question context failed: " + ex.Message);
        }
    }

    private enum SegmentKind
    {
        Text,
        Code
    }

    /// <summary>
    /// Parse and render state for one answer; the two Border references are the chat bubbles
    /// currently being filled.
    /// </summary>
    private sealed class AnswerState
    {
        public Border NormalMessage { get; set; }
        public Border CodeMessage { get; set; }

        public bool Shot { get; set; }
        public bool ManualRequest { get; set; }
        public bool AutomaticRequest { get; set; }

        public SegmentKind CurrentKind { get; set; } = SegmentKind.Text;
        public string CurrentCodeLang { get; set; }

        public StringBuilder CurrentText { get; } = new StringBuilder();
        public StringBuilder CurrentCode { get; } = new StringBuilder();

        /// <summary>
        /// Starts one second in the past so the first update is drawn at once unless the interval
        /// is longer than that.
        /// </summary>
        public DateTime LastAppliedAt { get; set; } = DateTime.UtcNow.AddSeconds(-1);
        public string PendingText { get; set; } = "";
        public string PendingCode { get; set; } = "";

        public int BacktickRun { get; set; }
        /// <summary>
        /// Not null while an opening fence's language line is being collected.
        /// </summary>
        public StringBuilder PendingLang { get; set; }

        public bool StartedRealContent { get; set; }
        /// <summary>
        /// Set after a closing fence so the following text starts a new message.
        /// </summary>
        public bool NeedNewTextMessage { get; set; }
        public bool NeedNewCodeMessage { get; set; }
        public bool PlaceholderRemoved { get; set; }
    }
}
