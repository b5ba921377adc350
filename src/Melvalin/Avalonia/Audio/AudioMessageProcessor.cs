/*
 * Turns raw speech-recognition server messages for one audio source into events, status-text
 * updates, chat system messages and session stops. ProcessServerMessage starts the async work
 * without waiting for it. Text that does not look structured goes to ProcessTechnicalMessage,
 * which matches bracketed markers. Structured text is parsed first as JSON and then as key=value
 * text into a SpeechRecognizeResultMessage, whose type picks the event to raise. The parsing
 * helpers share one fallback order for the recognized text: an alternatives list, then a text
 * value, then a transcript value. SetSessionController must be called before stop-triggering
 * markers arrive, or those markers only show messages.
 */
using Melvalin.Avalonia.Chat;
using ChatWindow.Localization;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Audio;

internal sealed class AudioMessageProcessor
{
    private readonly AvaloniaChatMessageHandler _chatMessageHandler;
    /// <summary>
    /// Optional callback that receives translated status text; every call is null-checked, so
    /// passing null just disables status updates.
    /// </summary>
    private readonly Action<string> _recordingStatusUpdater;
    /// <summary>
    /// Optional callback used by the [NO_TEXT] branch to request an answer; it is skipped when
    /// null.
    /// </summary>
    private readonly Func<Task> _requestAnswerWithoutUpdatingTime;
    /// <summary>
    /// Stamped onto every parsed message and written into each log line, so entries from separate
    /// sources can be told apart.
    /// </summary>
    private readonly AudioSourceType _source;

    /// <summary>
    /// Raised for PARTIAL results, while FinalMessageReceived is raised for FINAL_REFINEMENT; type
    /// matching ignores case.
    /// </summary>
    public event Action<SpeechRecognizeResultMessage> PartialMessageReceived;
    public event Action<SpeechRecognizeResultMessage> FinalMessageReceived;

    /// <summary>
    /// Set after construction through SetSessionController; while it is null, the
    /// [INACTIVITY_WARNING], [ZERO_BALANCE] and [NO_SUBSCRIPTION] markers skip stopping the
    /// session.
    /// </summary>
    private SessionController _sessionController;

    public AudioMessageProcessor(
        AvaloniaChatMessageHandler chatMessageHandler,
        Action<string> recordingStatusUpdater,
        Func<Task> requestAnswerWithoutUpdatingTime,
        AudioSourceType source)
    {
        _chatMessageHandler = chatMessageHandler;
        _recordingStatusUpdater = recordingStatusUpdater;
        _requestAnswerWithoutUpdatingTime = requestAnswerWithoutUpdatingTime;
        _source = source;
    }

    public void SetSessionController(SessionController sessionController)
    {
        _sessionController = sessionController;
    }

    public void ProcessServerMessage(string rawMessage)
    {
        // Returns at once without awaiting the work, so the caller is not blocked; the label
        // passed along includes the source.
        SafeTask.FireAndForget(
            () => ProcessServerMessageAsync(rawMessage),
            $"AudioMessageProcessor.ProcessServerMessage[{_source}]");
    }

    private async Task ProcessServerMessageAsync(string rawMessage)
    {
        // Null or empty input is ignored without logging.
        if (string.IsNullOrEmpty(rawMessage))
        {
            return;
        }

        LogHelper.Log($"[STT processor received][{_source}] {rawMessage}");

        // Technical markers take a separate path; text that contains a type= key counts as
        // structured even if it also holds a marker.
        if (!IsStructuredRecognizeMessage(rawMessage))
        {
            await ProcessTechnicalMessage(rawMessage).ConfigureAwait(false);
            return;
        }

        // Null here means neither parser produced a message with a non-blank type, or parsing
        // threw.
        var message = ParseMessage(rawMessage);
        if (message == null)
        {
            LogHelper.Log($"[STT parse skipped][{_source}] {rawMessage}");
            return;
        }

        LogHelper.Log($"[STT parsed][{_source}] type={message.Type}, text={GetFirstAlternativeForLog(message)}");

        // NormalizeType has already trimmed quotes and punctuation, and upper-casing lets
        // 'partial' and 'PARTIAL' reach the same case.
        switch (message.Type.ToUpperInvariant())
        {
            case "PARTIAL":
                PartialMessageReceived?.Invoke(message);
                break;

            case "FINAL_REFINEMENT":
                FinalMessageReceived?.Invoke(message);
                break;

            // Only the multi-language model reacts to this type, by setting the status back to
            // recording; for other models it is silently ignored.
            case "FINISH_RECOGNIZE":
                if (AppState.RuntimeConfig.SttModel == SttModel.MULTI_LANG)
                {
                    _recordingStatusUpdater?.Invoke(TranslationManager.GetUiTranslation("status_recording_audio"));

                    LogHelper.Log("[AudioMessageProcessor] FINISH_RECOGNIZE received");
                }

                break;

            default:
                LogHelper.Log($"[STT unknown type][{_source}] type={message.Type}, raw={rawMessage}");
                break;
        }
    }

    /// <summary>
    /// Handles plain markers. [INACTIVITY_WARNING] matches anywhere in the text and ignores case,
    /// while the other markers must equal the trimmed text exactly; text that matches none of them
    /// is dropped with no further action.
    /// </summary>
    private async Task ProcessTechnicalMessage(string rawMessage)
    {
        var technicalMessage = rawMessage.Trim();

        if (technicalMessage.Contains("[INACTIVITY_WARNING]", StringComparison.OrdinalIgnoreCase))
        {
            LogHelper.Log("[AudioMessageProcessor] Received [INACTIVITY_WARNING]");
            _chatMessageHandler.ShowSystemMessage(
                TranslationManager.GetUiTranslation("session_will_close_inactive"),
                SystemMessageType.Default);

            // Unlike the zero-balance and subscription branches, this stop also requires that a
            // session be in progress.
            if (AppState.SessionInProgress && _sessionController != null)
            {
                await _sessionController.StopAsync(
                    false,
                    "Остановка сессии по [INACTIVITY_WARNING]").ConfigureAwait(false);
            }

            return;
        }

        if (technicalMessage == "[ZERO_BALANCE]")
        {
            LogHelper.Log("[AudioMessageProcessor] Received [ZERO_BALANCE]");
            // Here the session is stopped before the message is shown, the reverse of the other
            // two stop branches.
            if (_sessionController != null)
            {
                await _sessionController.StopAsync(
                    false,
                    "Остановка сессии по [ZERO_BALANCE]").ConfigureAwait(false);
            }

            _chatMessageHandler.ShowSystemMessage(
                TranslationManager.GetUiTranslation("stt_closed_zero_balance"),
                SystemMessageType.Default);

            return;
        }

        if (technicalMessage == "[NO_SUBSCRIPTION]")
        {
            LogHelper.Log("[AudioMessageProcessor] Received [NO_SUBSCRIPTION]");
            _chatMessageHandler.ShowSystemMessage(
                TranslationManager.GetUiTranslation("stt_closed_no_subscription"),
                SystemMessageType.Default);

            if (_sessionController != null)
            {
                await _sessionController.StopAsync(
                    false,
                    "Остановка сессии по [NO_SUBSCRIPTION]").ConfigureAwait(false);
            }

            return;
        }

        if (technicalMessage == "[START_RECOGNIZE]")
        {
            LogHelper.Log("[AudioMessageProcessor] Received [START_RECOGNIZE]");
            _recordingStatusUpdater?.Invoke(TranslationManager.GetUiTranslation("status_recognizing"));
            return;
        }

        // [NO_TEXT] ends a recognition cycle with nothing recognized. In multi-language mode with
        // LLM_CAPTION or TEXT_ONLY, a pending text request still asks for an answer from what was
        // heard so far, and a pending translate request only resets the status. Both request flags
        // are then cleared.
        if (technicalMessage == "[NO_TEXT]")
        {
            LogHelper.Log("[AudioMessageProcessor] Received [NO_TEXT]");

            // Read here, before the flags are cleared at the end of this branch.
            var wasTranslateRecognitionRequest = _chatMessageHandler.TranslateFromRecognizeNow;
            var shouldRequestAnswerFromPartial = AppState.RuntimeConfig.SttModel == SttModel.MULTI_LANG
                                                && _chatMessageHandler.TextFromRecognizeNow
                                                && (AppState.RuntimeConfig.MultiLangModelMode == Models.MultilLangModelMode.LLM_CAPTION
                                                    || AppState.RuntimeConfig.MultiLangModelMode == Models.MultilLangModelMode.TEXT_ONLY);

            if (shouldRequestAnswerFromPartial)
            {
                // This early return leaves both request flags set, so a later [NO_TEXT] can take
                // this path again.
                if (AppState.AnswerProcessor?.IsProcessing == true)
                {
                    LogHelper.Log("[AudioMessageProcessor] Answer request is already being processed, skipping [NO_TEXT]");
                    return;
                }

                _recordingStatusUpdater?.Invoke(TranslationManager.GetUiTranslation("status_recording_audio"));

                if (_requestAnswerWithoutUpdatingTime != null)
                {
                    await _requestAnswerWithoutUpdatingTime().ConfigureAwait(false);
                }
            }
            else if (AppState.RuntimeConfig.SttModel == SttModel.MULTI_LANG
                     && wasTranslateRecognitionRequest
                     && (AppState.RuntimeConfig.MultiLangModelMode == Models.MultilLangModelMode.LLM_CAPTION
                         || AppState.RuntimeConfig.MultiLangModelMode == Models.MultilLangModelMode.TEXT_ONLY))
            {
                _recordingStatusUpdater?.Invoke(TranslationManager.GetUiTranslation("status_recording_audio"));
            }

            _chatMessageHandler.TextFromRecognizeNow = false;
            _chatMessageHandler.TranslateFromRecognizeNow = false;
        }
    }

    /// <summary>
    /// Tries JSON first, then key=value text. Any exception from either path is logged and turned
    /// into null, so one bad message does not escape this method.
    /// </summary>
    private SpeechRecognizeResultMessage ParseMessage(string rawMessage)
    {
        try
        {
            if (TryParseJsonMessage(rawMessage, out var jsonMessage))
            {
                return jsonMessage;
            }

            return ParseKeyValueMessage(rawMessage);
        }
        catch (Exception ex)
        {
            LogHelper.Log($"[STT parse error][{_source}] {ex.Message}. Raw={rawMessage}");
            return null;
        }
    }

    /// <summary>
    /// Needs a non-blank type= value, otherwise it returns null. Example: 'type=PARTIAL,
    /// alternatives=[hello world]' gives type PARTIAL, because the value stops at the comma. The
    /// bracket text is not valid JSON, so it becomes the single alternative 'hello world'.
    /// </summary>
    private SpeechRecognizeResultMessage ParseKeyValueMessage(string rawMessage)
    {
        var type = ExtractSimpleValue(rawMessage, "type=");
        if (string.IsNullOrWhiteSpace(type))
        {
            return null;
        }

        var alternatives = ExtractAlternatives(rawMessage);

        return new SpeechRecognizeResultMessage
        {
            Type = NormalizeType(type),
            Alternatives = alternatives,
            Source = _source
        };
    }
    /// <summary>
    /// Only text starting with '{' is tried. A JSON syntax error is logged and returns false, and
    /// so does an object without a non-blank type property, which lets ParseMessage fall back to
    /// key=value parsing of the same text.
    /// </summary>
    private bool TryParseJsonMessage(string rawMessage, out SpeechRecognizeResultMessage message)
    {
        message = null;

        var trimmed = rawMessage.Trim();
        if (!trimmed.StartsWith("{", StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(trimmed);
            var root = document.RootElement;

            if (!TryGetStringProperty(root, "type", out var type)
                || string.IsNullOrWhiteSpace(type))
            {
                return false;
            }

            var alternatives = ExtractAlternatives(root);

            message = new SpeechRecognizeResultMessage
            {
                Type = NormalizeType(type),
                Alternatives = alternatives,
                Source = _source
            };

            return true;
        }
        catch (JsonException jsonException)
        {
            LogHelper.Log($"[STT JSON parse error][{_source}] {jsonException.Message}. Raw={rawMessage}");
            return false;
        }
    }
    /// <summary>
    /// Structured means a case-sensitive 'type=' anywhere, or text that starts with '{' after
    /// leading whitespace and contains a quoted type key in any case.
    /// </summary>
    private static bool IsStructuredRecognizeMessage(string rawMessage)
    {
        var trimmed = rawMessage.TrimStart();

        return rawMessage.Contains("type=", StringComparison.Ordinal)
               || (trimmed.StartsWith("{", StringComparison.Ordinal)
                   && trimmed.Contains("\"type\"", StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Looks for alternatives= first, then text=, then transcript=; transcript= is read only when
    /// text= is absent, not when its value is blank. A bracketed value that parses as a JSON array
    /// is flattened, and anything else becomes one cleaned string. Valid but empty JSON '[]' parses
    /// to nothing, so it falls through to cleaning and becomes a single empty string.
    /// </summary>
    private static List<string> ExtractAlternatives(string rawMessage)
    {
        var alternativesRaw = ExtractBracketAwareValue(rawMessage, "alternatives=");

        if (string.IsNullOrWhiteSpace(alternativesRaw))
        {
            alternativesRaw = ExtractSimpleValue(rawMessage, "text=")
                              ?? ExtractSimpleValue(rawMessage, "transcript=");
        }

        if (string.IsNullOrWhiteSpace(alternativesRaw))
        {
            return new List<string>();
        }

        var jsonAlternatives = TryParseJsonArrayAlternatives(alternativesRaw);
        if (jsonAlternatives.Count > 0)
        {
            return jsonAlternatives;
        }

        return new List<string>
        {
            CleanAlternativeText(alternativesRaw)
        };
    }

    /// <summary>
    /// Each later property is read only when the earlier ones added nothing, so an alternatives
    /// array holding only nulls falls back to text.
    /// </summary>
    private static List<string> ExtractAlternatives(JsonElement root)
    {
        var result = new List<string>();

        if (TryGetProperty(root, "alternatives", out var alternativesElement))
        {
            AddAlternativesFromJsonElement(result, alternativesElement);
        }

        if (result.Count == 0
            && TryGetStringProperty(root, "text", out var text))
        {
            result.Add(text);
        }

        if (result.Count == 0
            && TryGetStringProperty(root, "transcript", out var transcript))
        {
            result.Add(transcript);
        }

        return result;
    }

    /// <summary>
    /// Flattens nested arrays recursively. An object adds its text or transcript property, or else
    /// its raw JSON. Nulls are skipped, and numbers or booleans are added as their JSON text.
    /// </summary>
    private static void AddAlternativesFromJsonElement(List<string> alternatives, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                {
                    AddAlternativesFromJsonElement(alternatives, item);
                }
                break;

            case JsonValueKind.String:
                alternatives.Add(element.GetString() ?? string.Empty);
                break;

            case JsonValueKind.Object:
                if (TryGetStringProperty(element, "text", out var itemText))
                {
                    alternatives.Add(itemText);
                    return;
                }

                if (TryGetStringProperty(element, "transcript", out var itemTranscript))
                {
                    alternatives.Add(itemTranscript);
                    return;
                }

                alternatives.Add(element.ToString());
                break;

            case JsonValueKind.Undefined:
            case JsonValueKind.Null:
                break;

            default:
                alternatives.Add(element.ToString());
                break;
        }
    }

    /// <summary>
    /// An empty list tells the caller the text is not a JSON array, both when the enclosing
    /// brackets are missing and when bracketed text fails to parse.
    /// </summary>
    private static List<string> TryParseJsonArrayAlternatives(string alternativesRaw)
    {
        var trimmed = alternativesRaw.Trim();

        if (!trimmed.StartsWith("[", StringComparison.Ordinal)
            || !trimmed.EndsWith("]", StringComparison.Ordinal))
        {
            return new List<string>();
        }

        try
        {
            using var document = JsonDocument.Parse(trimmed);

            var result = new List<string>();
            AddAlternativesFromJsonElement(result, document.RootElement);
            return result;
        }
        catch (JsonException)
        {
            return new List<string>();
        }
    }
    /// <summary>
    /// Property names match ignoring case and the first match wins; an element that is not an
    /// object never matches.
    /// </summary>
    private static bool TryGetProperty(JsonElement root, string propertyName, out JsonElement value)
    {
        if (root.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in root.EnumerateObject())
            {
                if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    private static bool TryGetStringProperty(JsonElement root, string propertyName, out string value)
    {
        value = string.Empty;

        if (!TryGetProperty(root, propertyName, out var property))
        {
            return false;
        }

        // Non-string values are returned as their JSON text, so a numeric type such as 5 becomes
        // '5'.
        value = property.ValueKind == JsonValueKind.String
            ? property.GetString() ?? string.Empty
            : property.ToString();

        return true;
    }

    /// <summary>
    /// Returns null when the key is absent, which the ?? fallback in ExtractAlternatives relies on.
    /// The value runs to the first ')', ',', '}' or control character, so 'text=hi there, x' gives
    /// 'hi there'.
    /// </summary>
    private static string ExtractSimpleValue(string rawMessage, string key)
    {
        var start = rawMessage.IndexOf(key, StringComparison.Ordinal);
        if (start < 0)
        {
            return null;
        }

        start += key.Length;
        var end = rawMessage.Length;

        for (var i = start; i < rawMessage.Length; i++)
        {
            var c = rawMessage[i];

            if (c == ')' || c == ',' || c == '}' || char.IsControl(c))
            {
                end = i;
                break;
            }
        }

        return rawMessage.Substring(start, end - start).Trim();
    }

    /// <summary>
    /// A value starting with '[' is taken up to its matching ']' by depth counting, so
    /// 'alternatives=[a, [b]], x' gives '[a, [b]]'. Unbalanced brackets, or a value that does not
    /// start with '[', fall back to scanning for ')', '}' or a control character. Commas do not
    /// stop that scan; only trailing ones are trimmed.
    /// </summary>
    private static string ExtractBracketAwareValue(string rawMessage, string key)
    {
        var start = rawMessage.IndexOf(key, StringComparison.Ordinal);
        if (start < 0)
        {
            return null;
        }

        start += key.Length;

        while (start < rawMessage.Length && char.IsWhiteSpace(rawMessage[start]))
        {
            start++;
        }

        // The key is present but nothing follows it: the result is empty rather than null, and
        // callers treat it as blank.
        if (start >= rawMessage.Length)
        {
            return string.Empty;
        }

        if (rawMessage[start] == '[')
        {
            var depth = 0;

            for (var i = start; i < rawMessage.Length; i++)
            {
                if (rawMessage[i] == '[')
                {
                    depth++;
                    continue;
                }

                if (rawMessage[i] == ']')
                {
                    depth--;

                    if (depth == 0)
                    {
                        return rawMessage.Substring(start, i + 1 - start).Trim();
                    }
                }
            }
        }

        var end = rawMessage.Length;

        for (var i = start; i < rawMessage.Length; i++)
        {
            var c = rawMessage[i];

            if (c == ')' || c == '}' || char.IsControl(c))
            {
                end = i;
                break;
            }
        }

        return rawMessage
            .Substring(start, end - start)
            .Trim()
            .TrimEnd(',');
    }

    /// <summary>
    /// Strips wrapping quotes and stray closing punctuation, so PARTIAL wrapped in double quotes
    /// becomes plain PARTIAL.
    /// </summary>
    private static string NormalizeType(string type)
    {
        return type
            .Trim()
            .Trim(',', ')', '}', '"', '\'')
            .Trim();
    }

    /// <summary>
    /// Removes one pair of enclosing brackets, then quotes and closing punctuation at either end:
    /// ['hello'] becomes 'hello' and then hello.
    /// </summary>
    private static string CleanAlternativeText(string text)
    {
        var result = text.Trim();

        if (result.StartsWith("[", StringComparison.Ordinal)
            && result.EndsWith("]", StringComparison.Ordinal))
        {
            result = result.Substring(1, result.Length - 1 - 1).Trim();
        }

        return result
            .Trim()
            .Trim(',', ')', '}', '"', '\'')
            .Trim();
    }

    /// <summary>
    /// Used for logging; a message with no alternatives logs an empty text.
    /// </summary>
    private static string GetFirstAlternativeForLog(SpeechRecognizeResultMessage message)
    {
        return message.Alternatives.Count > 0
            ? message.Alternatives[0]
            : string.Empty;
    }
}
