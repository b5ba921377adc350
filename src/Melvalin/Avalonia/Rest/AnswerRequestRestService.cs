/*
 * Sends the user's questions and recognized speech either to the REST server or straight to an
 * OpenAI or OpenRouter client, and streams the answer text back through a callback.
 * TranslateRecognizedTextAsync builds a JSON body from the selected template and returns a single
 * translated string. StreamAnswerAsync picks a path: a direct client when a custom API key is used
 * outside server mode, or an HTTP endpoint chosen by BuildRequestUri. It decodes that endpoint's
 * body chunk by chunk and hands each chunk to the UI. The direct-client instances and their last
 * setup error are static, so every instance of the service shares them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Rest;

internal sealed class AnswerRequestRestService : IAnswerService, IDisposable {
    private readonly HttpClient _httpClient;
    private readonly ITemplateProvider _templateProvider;
    /// <summary>
    /// Relaxed escaping leaves non-ASCII text such as Cyrillic unescaped in the JSON. The enum
    /// converter writes enums by name, so templateAnswerType goes out as "LONG" rather than a
    /// number.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() }
    };
    /// <summary>
    /// These are shared by all instances. InitializeCustomApiClients replaces them, and at most one
    /// is non-null after a successful setup, matching the configured provider.
    /// </summary>
    private static DirectOpenAiClient? _customApiOpenAiClient;
    private static DirectOpenRouterClient? _customApiOpenRouterClient;
    /// <summary>
    /// Holds the exception message from the last failed client setup. StreamAnswerWithDirectClient
    /// throws it instead of sending a request.
    /// </summary>
    private static string? _customApiInitializationError;

    /// <summary>
    /// The properties are lower camel case on purpose: with no naming policy in JsonOptions, the
    /// JSON keys are exactly these property names.
    /// </summary>
    private sealed class RecognizedTextTranslationRequestModel {
        public string userId { get; set; } = string.Empty;
        public string text { get; set; } = string.Empty;
        public RecognizedTextTemplateModelDto templateData { get; set; } = new();
        public List<string> history { get; set; } = [];
    }

    private sealed class RecognizedTextTemplateModelDto {
        public string? templateDescription { get; set; }
        public TemplateAnswerType templateAnswerType { get; set; }
        public string? sourceLanguage { get; set; }
        public string? translationLanguage { get; set; }
        public string? recognizedPhrasesTranslationLanguage { get; set; }
        public bool translateAnswerToSourceLanguage { get; set; }
        public List<string> audioLanguages { get; set; } = [];
    }

    private sealed class AnswerResponseDto {
        [JsonPropertyName("answerText")]
        public string? AnswerText { get; set; }
    }

    public AnswerRequestRestService(ITemplateProvider templateProvider) {
        // The timeout comes from runtime config once, at construction, so a later config change
        // does not affect this instance.
        _httpClient = HttpClientProvider.CreateClient(TimeSpan.FromSeconds(AppState.RuntimeConfig.HttpClientTimeoutSeconds));
        _templateProvider = templateProvider;
    }

    public async Task<string> TranslateRecognizedTextAsync(
        string recognizedText,
        List<string>? userHistory = null,
        CancellationToken cancellationToken = default) {
        // No request is sent for blank text, for a missing template, or for a template without a
        // recognized-phrases language. Each of these returns an empty string.
        if (string.IsNullOrWhiteSpace(recognizedText))
            return string.Empty;

        var selectedTemplate = _templateProvider.GetSelectedTemplateModel();
        if (selectedTemplate == null || string.IsNullOrWhiteSpace(selectedTemplate.RecognizedPhrasesTranslationLanguage))
            return string.Empty;

        // Each audio language is converted to its display name, so the server receives names
        // rather than codes. An empty list stays empty and is still sent.
        List<string> audioLanguages = new();
        if (selectedTemplate.AudioLanguages.Count > 0) {
            foreach (var lang in selectedTemplate.AudioLanguages)
                audioLanguages.Add(WhisperLanguageCodes.CodeOrNameToDisplayName(lang));
        }

        var payload = new RecognizedTextTranslationRequestModel {
            userId = AppState.UserId,
            text = recognizedText,
            templateData = new RecognizedTextTemplateModelDto {
                templateDescription = selectedTemplate.Description,
                templateAnswerType = selectedTemplate.AnswerType,
                sourceLanguage = string.IsNullOrWhiteSpace(selectedTemplate.SourceLanguage)
                    ? null
                    : WhisperLanguageCodes.CodeOrNameToDisplayName(selectedTemplate.SourceLanguage),
                translationLanguage = string.IsNullOrWhiteSpace(selectedTemplate.TranslationLanguage)
                    ? null
                    : WhisperLanguageCodes.CodeOrNameToDisplayName(selectedTemplate.TranslationLanguage),
                recognizedPhrasesTranslationLanguage = string.IsNullOrWhiteSpace(selectedTemplate.RecognizedPhrasesTranslationLanguage)
                    ? null
                    : WhisperLanguageCodes.CodeOrNameToDisplayName(selectedTemplate.RecognizedPhrasesTranslationLanguage),
                translateAnswerToSourceLanguage = selectedTemplate.TranslateAnswerToSourceLanguage,
                audioLanguages = audioLanguages
            },
            history = userHistory ?? []
        };

        // Serialized once, outside the retry lambda, so every attempt posts the same body.
        string jsonPayload = JsonSerializer.Serialize(payload, JsonOptions);
        LogHelper.Log(
            "TranslateRecognizedText request templateData: " +
            $"recognizedPhrasesTranslationLanguage='{payload.templateData.recognizedPhrasesTranslationLanguage}', " +
            $"sourceLanguage='{payload.templateData.sourceLanguage}', " +
            $"translationLanguage='{payload.templateData.translationLanguage}', " +
            $"audioLanguages=[{string.Join(", ", payload.templateData.audioLanguages)}], " +
            $"historyCount={payload.history.Count}");

        // The lambda builds a new HttpRequestMessage on every attempt, because HttpClient refuses
        // to send the same message instance twice. The token is also reloaded each time, so an
        // attempt picks up any token stored since the previous one.
        var response = await HttpRetryHelper.RunWithRetryAsync(() => {
            var httpRequest = new HttpRequestMessage(HttpMethod.Post, Const.REST_SERVER_URI + "/translateRecognizedText") {
                Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json")
            };

            string? token = UserInfoStore.LoadUserInfo()?.Token;
            if (!string.IsNullOrEmpty(token)) {
                httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            return _httpClient.SendAsync(httpRequest, cancellationToken);
        }, 3, 1000).ConfigureAwait(false);

        try {
            // A non-success status throws here, and the finally block still disposes the response.
            response.EnsureSuccessStatusCode();

            string responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var answerDto = JsonSerializer.Deserialize<AnswerResponseDto>(responseBody, JsonOptions);
            // A missing or null answerText field, or a JSON null body, yields an empty string
            // rather than null.
            return answerDto?.AnswerText ?? string.Empty;
        }
        finally {
            response?.Dispose();
        }
    }

    public async Task StreamAnswerAsync(AvaloniaChatMessageHandler chatMessageHandler, string jsonPayload, bool screenShot, bool reviewCode,
        Action<string, string> onPartialUpdate, CancellationToken cancellationToken = default) {
        // Screenshots and code reviews always go through HTTP. Only plain questions with a custom
        // key, in a mode other than ViaServer, use the direct client and skip everything below.
        if (!screenShot && !reviewCode && AppState.RuntimeConfig.UseCustomApiKey && AppState.RuntimeConfig.CustomApiExecutionMode != CustomApiExecutionMode.ViaServer) {
            await StreamAnswerWithDirectClient(jsonPayload, onPartialUpdate, cancellationToken).ConfigureAwait(false);
            return;
        }

        var question = ExtractQuestionFromPayload(jsonPayload);
        // Counts as a batch only when the stored list exists and has at least one entry, even if
        // those entries later turn out empty.
        var batch = AppState.LastScreenShotBytesBatch is { Count: > 0 };
        string requestUri = BuildRequestUri(question, screenShot, batch);
        // Uses the same condition as BuildRequestUri's image branch, so the image endpoints get
        // multipart content. The clipboard-text and plain endpoints get raw JSON.
        bool needsMultipart = screenShot && (string.Equals(question, "[SCREENSHOT_IMAGE]", StringComparison.Ordinal) || batch);
        // Empty or null byte arrays are dropped from the batch. If nothing remains, the single
        // last screenshot is used instead. For example, a batch of one zero-length array plus a
        // non-empty LastScreenShotBytes sends one image, screenshot_1.png.
        var imageBytesBatch = needsMultipart
            ? (AppState.LastScreenShotBytesBatch ?? new List<byte[]>()).Where(x => x is { Length: > 0 }).ToList()
            : new List<byte[]>();
        if (needsMultipart && imageBytesBatch.Count == 0 && AppState.LastScreenShotBytes is { Length: > 0 }) {
            imageBytesBatch.Add(AppState.LastScreenShotBytes);
        }
        LogHelper.Log(
            "[AnswerRequest] Starting stream. " +
            $"screenShot={screenShot}, reviewCode={reviewCode}, multipart={needsMultipart}, " +
            $"imageCount={imageBytesBatch.Count}, imageBytes={imageBytesBatch.Sum(x => x.Length)}, " +
            $"historyCount={ExtractHistoryCountFromPayload(jsonPayload)}, endpoint={requestUri}");

        try {
            // The using declaration keeps the response open until ProcessAsyncResponse has read
            // the whole stream.
            using var response = await HttpRetryHelper.RunWithRetryAsync(() => {
                HttpContent content;
                // Content is rebuilt per attempt for the same reason as the request. The JSON goes
                // in the "requestDto" part, and each image goes in a "screenshots" part named
                // screenshot_1.png, screenshot_2.png and so on.
                if (needsMultipart) {
                    var multipart = new MultipartFormDataContent();
                    multipart.Add(new StringContent(jsonPayload, Encoding.UTF8, "application/json"), "requestDto");

                    for (int i = 0; i < imageBytesBatch.Count; i++) {
                        var imagePart = new ByteArrayContent(imageBytesBatch[i]);
                        imagePart.Headers.ContentType = MediaTypeHeaderValue.Parse("image/png");
                        multipart.Add(imagePart, "screenshots", $"screenshot_{i + 1}.png");
                    }
                    content = multipart;
                }
                else {
                    content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                }

                var httpRequest = new HttpRequestMessage(HttpMethod.Post, requestUri) {
                    Content = content
                };

                string? token = UserInfoStore.LoadUserInfo()?.Token;
                if (!string.IsNullOrEmpty(token)) {
                    httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }

                // ResponseHeadersRead returns once the headers arrive, so the body can be read as
                // it streams instead of being buffered first.
                return _httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            }, 3, 1000).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            LogHelper.Log("[AnswerRequest] Response headers received. status=" + ((int)response.StatusCode));
            await ProcessAsyncResponse(onPartialUpdate, response, cancellationToken).ConfigureAwait(false);
            return;
        }
        catch (HttpRequestException ex) {
            LogHelper.Log("HTTP error while streaming answer: " + ex.Message);
            throw;
        }
        catch (OperationCanceledException ex) {
            // A cancellation through the caller's token is only logged and rethrown. Any other
            // cancellation, such as an HttpClient timeout, is also reported to the server without
            // awaiting that report, then rethrown.
            if (cancellationToken.IsCancellationRequested) {
                LogHelper.Log("[AnswerRequestRestService.StreamAnswerAsync Cancellation] Answer stream request was cancelled by user or a newer request.");
                throw;
            }
            string reason = cancellationToken.IsCancellationRequested
                ? "Запрос отменен пользователем или новым запросом"
                : "Операция была отменена";
            _ = ClientErrorReporter.SendClientErrorAsync(AppState.UserId,
                $"[AnswerRequestRestService.StreamAnswerAsync Cancellation] {reason}. Message: {ex.Message}{Environment.NewLine}{ex}");
            throw;
        }
        catch (Exception ex) {
            LogHelper.Log("Unexpected error while streaming answer: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Only the HTTP client is disposed here. The shared static direct clients are released by
    /// DisposeCustomApiClients.
    /// </summary>
    public void Dispose() {
        _httpClient.Dispose();
    }

    private static string BuildRequestUri(string question, bool screenShot, bool hasImageBatch = false) {
        var serverBaseUrl = Const.REST_SERVER_URI;
        // Developer LLM modes redirect the plain and image endpoints to the configured adapter
        // URL. The clipboard-text endpoint always uses the main server, even in developer mode.
        // Example: screenShot=true with question "What is this?" and no batch leads to the
        // server's /getAnswerStreamByClipboardText.
        string requestUri = IsDeveloperModeLlm() ? AppState.RuntimeConfig.DeveloperModeLlmAdapterUrl + "/answer/stream" : serverBaseUrl + "/getAnswerStream2";

        if (screenShot) {
            if (string.Equals(question, "[SCREENSHOT_IMAGE]", StringComparison.Ordinal) || hasImageBatch) {
                requestUri = IsDeveloperModeLlm() ? AppState.RuntimeConfig.DeveloperModeLlmAdapterUrl + "/answer/shot/stream" : serverBaseUrl + "/getAnswerStreamByScreenShotWithImage";
            }
            else {
                requestUri = serverBaseUrl + "/getAnswerStreamByClipboardText";
            }
        }

        return requestUri;
    }

    /// <summary>
    /// Returns an empty string on malformed JSON. For a screenshot request with no batch, that
    /// routes the call to the clipboard-text endpoint.
    /// </summary>
    private static string ExtractQuestionFromPayload(string jsonPayload) {
        try {
            var dto = JsonSerializer.Deserialize<AnswerRequestModel>(jsonPayload, new JsonSerializerOptions {
                PropertyNameCaseInsensitive = true
            });

            return dto?.Text ?? string.Empty;
        }
        catch (Exception ex) {
            LogHelper.Log("Error extracting question from payload: " + ex.Message);
            return string.Empty;
        }
    }

    /// <summary>
    /// Used only for the log line, so any parse failure counts as zero history entries.
    /// </summary>
    private static int ExtractHistoryCountFromPayload(string jsonPayload) {
        try {
            var dto = JsonSerializer.Deserialize<AnswerRequestModel>(jsonPayload, new JsonSerializerOptions {
                PropertyNameCaseInsensitive = true
            });

            return dto?.ChatHistory?.Count ?? 0;
        }
        catch {
            return 0;
        }
    }

    private static async Task ProcessAsyncResponse(Action<string, string> onPartialUpdate, HttpResponseMessage response, CancellationToken cancellationToken) {
        var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

        try {
            var accumulatedAnswer = new StringBuilder();
            var buffer = new byte[1024];
            // Sized to hold the most characters one full byte buffer can decode into, so GetChars
            // never overflows it.
            var charBuffer = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            // A stateful decoder holds the first bytes of a multi-byte UTF-8 character split
            // across two reads and joins them on the next read. Decoding each buffer on its own
            // would corrupt such characters.
            var decoder = Encoding.UTF8.GetDecoder();

            int bytesRead;
            while ((bytesRead = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0) {
                cancellationToken.ThrowIfCancellationRequested();

                int charCount = decoder.GetChars(buffer, 0, bytesRead, charBuffer, 0, flush: false);
                if (charCount > 0) {
                    await ApplyChunkAsync(onPartialUpdate, accumulatedAnswer, new string(charBuffer, 0, charCount), cancellationToken).ConfigureAwait(false);
                }
            }

            // The flushing call releases any bytes still pending when the stream ends, so a
            // trailing partial sequence is emitted as well.
            int finalCharCount = decoder.GetChars(Array.Empty<byte>(), 0, 0, charBuffer, 0, flush: true);
            if (finalCharCount > 0) {
                await ApplyChunkAsync(onPartialUpdate, accumulatedAnswer, new string(charBuffer, 0, finalCharCount), cancellationToken).ConfigureAwait(false);
            }
        }
        finally {
            await stream.DisposeAsync();
        }
    }

    private static async Task ApplyChunkAsync(Action<string, string> onPartialUpdate, StringBuilder accumulatedAnswer, string chunk,
        CancellationToken cancellationToken) {
        accumulatedAnswer.Append(chunk);
        var accumulated = accumulatedAnswer.ToString();
        // The callback receives the full text so far plus the new chunk. Awaiting the UI dispatch
        // means the next read waits until the UI has handled this chunk.
        await UiSafe.DoAndWaitAsync(() => onPartialUpdate(accumulated, chunk), cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    private static bool IsDeveloperModeLlm() =>
        AppState.RuntimeConfig.DeveloperMode == DeveloperMode.LLM ||
        AppState.RuntimeConfig.DeveloperMode == DeveloperMode.LLM_STT;

    private async Task StreamAnswerWithDirectClient(string jsonPayload, Action<string, string> onPartialUpdate, CancellationToken cancellationToken) {
        var payload = System.Text.Json.JsonSerializer.Deserialize<AnswerRequestModel>(jsonPayload, new JsonSerializerOptions {
            PropertyNameCaseInsensitive = true
        });
        if (payload == null)
            throw new InvalidOperationException("Не удалось распарсить payload");

        var runtimeConfig = AppState.RuntimeConfig;
        // Example: a blank model name uses "gpt-4o-mini". An effort of "None", matched
        // case-insensitively, is sent as null, and any other value is passed through unchanged.
        var model = string.IsNullOrWhiteSpace(runtimeConfig.CustomAiModelName) ? "gpt-4o-mini" : runtimeConfig.CustomAiModelName;
        string? reasoningEffort = string.Equals(runtimeConfig.CustomAiModelEffort, "none", StringComparison.OrdinalIgnoreCase)
            ? null
            : runtimeConfig.CustomAiModelEffort;
        var messages = BuildDirectMessages(payload);

        var accumulatedText = string.Empty;

        // The clients are rebuilt on every direct request, which disposes and replaces the static
        // clients shared with other callers.
        InitializeCustomApiClients();
        if (!string.IsNullOrWhiteSpace(_customApiInitializationError))
            throw new InvalidOperationException(_customApiInitializationError);

        if (runtimeConfig.CustomApiProvider == CustomApiProvider.OpenAI) {
            if (_customApiOpenAiClient == null)
                throw new InvalidOperationException("Клиент OpenAI для custom API не инициализирован.");

            await _customApiOpenAiClient.StreamChatAsync(runtimeConfig.CustomApiKey, model, messages, reasoningEffort, (chunk) => {
                // The closure keeps the running text. Each UI update receives the total so far
                // along with the latest chunk.
                accumulatedText += chunk;
                UiSafe.Do<object>(() => {
                    onPartialUpdate(accumulatedText, chunk);
                    return null!;
                }, default);
            }, cancellationToken).ConfigureAwait(false);
        }
        else {
            if (_customApiOpenRouterClient == null)
                throw new InvalidOperationException("Клиент OpenRouter для custom API не инициализирован.");

            await _customApiOpenRouterClient.StreamChatAsync(runtimeConfig.CustomApiKey, model, messages, reasoningEffort, (chunk) => {
                accumulatedText += chunk;
                UiSafe.Do<object>(() => {
                    onPartialUpdate(accumulatedText, chunk);
                    return null!;
                }, default);
            }, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Messages are ordered as: the optional system instruction from the template, then the prior
    /// chat history, then the current text as an INTERVIEWER message. An empty current text adds no
    /// final message.
    /// </summary>
    internal static List<ChatHistoryMessage> BuildDirectMessages(AnswerRequestModel payload) {
        var messages = new List<ChatHistoryMessage>();
        var templateInstruction = BuildDirectTemplateInstruction(payload.TemplateData);
        if (!string.IsNullOrWhiteSpace(templateInstruction)) {
            messages.Add(new ChatHistoryMessage {
                Role = ChatRole.SYSTEM,
                Content = templateInstruction
            });
        }

        if (payload.ChatHistory != null)
            messages.AddRange(payload.ChatHistory);

        if (!string.IsNullOrEmpty(payload.Text))
            messages.Add(new ChatHistoryMessage {
                Role = ChatRole.INTERVIEWER,
                Content = payload.Text
            });

        return messages;
    }

    /// <summary>
    /// A null template yields an empty string, so BuildDirectMessages adds no system message.
    /// Otherwise the result always includes the two opening lines and an answer-type line. Any
    /// answer type other than LONG is described as SHORT.
    /// </summary>
    private static string BuildDirectTemplateInstruction(TemplateModelDto? templateData) {
        if (templateData == null)
            return string.Empty;

        List<string> lines = new() {
            "Use the following assistant template and settings for the whole conversation.",
            "Treat the template description as primary instructions. Do not mention the template unless the user asks about it."
        };

        if (!string.IsNullOrWhiteSpace(templateData.TemplateDescription)) {
            lines.Add(string.Empty);
            lines.Add("Template description:");
            lines.Add(templateData.TemplateDescription.Trim());
        }

        lines.Add(string.Empty);
        lines.Add("Template settings:");
        lines.Add(templateData.TemplateAnswerType == TemplateAnswerType.LONG
            ? "- Answer type: LONG. Provide a complete answer with the necessary context."
            : "- Answer type: SHORT. Keep the answer concise and direct.");

        // Blank settings are skipped by AddTemplateSetting. Example: a source language of "
        // English " becomes "- Source language: English".
        AddTemplateSetting(lines, "Source language", templateData.SourceLanguage);
        AddTemplateSetting(lines, "Answer translation language", templateData.TranslationLanguage);
        AddTemplateSetting(lines, "Recognized phrases translation language", templateData.RecognizedPhrasesTranslationLanguage);
        if (templateData.TranslateAnswerToSourceLanguage)
            lines.Add("- Translate the final answer to the source language.");
        if (templateData.AudioLanguages is { Count: > 0 })
            lines.Add("- Audio languages: " + string.Join(", ", templateData.AudioLanguages));

        return string.Join(Environment.NewLine, lines);
    }

    private static void AddTemplateSetting(List<string> lines, string label, string? value) {
        if (!string.IsNullOrWhiteSpace(value))
            lines.Add($"- {label}: {value.Trim()}");
    }

    /// <summary>
    /// This clears the previous clients and error before each attempt. When the custom key is off,
    /// it returns with both clients null. The proxy settings apply only in ViaProxy mode. Any other
    /// mode builds a client without a proxy.
    /// </summary>
    public static void InitializeCustomApiClients() {
        DisposeCustomApiClients();
        _customApiInitializationError = null;

        var runtimeConfig = AppState.RuntimeConfig;
        if (!runtimeConfig.UseCustomApiKey)
            return;

        var proxySettings = runtimeConfig.CustomApiExecutionMode == CustomApiExecutionMode.ViaProxy
            ? runtimeConfig.CustomProxySettings
            : null;

        try {
            if (runtimeConfig.CustomApiProvider == CustomApiProvider.OpenAI) {
                _customApiOpenAiClient = new DirectOpenAiClient(proxySettings);
            }
            else {
                _customApiOpenRouterClient = new DirectOpenRouterClient(proxySettings);
            }
        }
        catch (Exception ex) {
            DisposeCustomApiClients();
            _customApiInitializationError = ex.Message;
            LogHelper.Log("Custom API clients initialization failed: " + ex.Message, ex);
        }
    }

    public static void DisposeCustomApiClients() {
        _customApiOpenAiClient?.Dispose();
        _customApiOpenAiClient = null;

        _customApiOpenRouterClient?.Dispose();
        _customApiOpenRouterClient = null;
    }
}
