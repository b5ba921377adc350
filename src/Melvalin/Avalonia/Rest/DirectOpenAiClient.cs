/*
 * Streams chat completions from the OpenAI chat completions endpoint and passes the generated text
 * through a callback piece by piece. An instance either builds its own HttpClient behind an
 * authenticated proxy or borrows the shared client from HttpClientProvider, and disposal releases
 * only a client it built. StreamChatAsync serialises the history into a JSON body with streaming
 * on, sends it, throws on a non-success status, then hands the open response to
 * ReadSseChunksAsync, which parses server-sent event lines. The proxy builder, the validator and
 * the parser are internal static, and the OpenRouter client also calls them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Rest;

internal sealed class DirectOpenAiClient : IDisposable
{
    private const string OpenAiApiUrl = "https://api.openai.com/v1/chat/completions";
    /// <summary>
    /// The parser splits on every colon, so no part may itself contain a colon. For example, a
    /// password with a colon produces five parts and is rejected.
    /// </summary>
    internal const string ProxySettingsFormat = "host:port:username:password";

    private readonly HttpClient _httpClient;
    /// <summary>
    /// This is true only when the constructor created the HttpClient. The shared client is left
    /// open because other code holds it too.
    /// </summary>
    private readonly bool _shouldDispose;

    public DirectOpenAiClient(string? proxySettings = null)
    {
        if (!string.IsNullOrWhiteSpace(proxySettings))
        {
            // Invalid proxy settings throw ArgumentException from this constructor. The 3-minute
            // timeout matches the shared client's 180 seconds.
            _httpClient = new HttpClient(CreateProxyHandler(proxySettings))
            {
                Timeout = TimeSpan.FromMinutes(3)
            };
            _shouldDispose = true;
            return;
        }

        _httpClient = HttpClientProvider.GetClient();
    }

    /// <summary>
    /// Returns when the stream ends, when [DONE] arrives or when cancellation is seen. A
    /// non-success status throws HttpRequestException before any chunk is delivered.
    /// </summary>
    public async Task StreamChatAsync(
        string apiKey,
        string model,
        List<ChatHistoryMessage> messages,
        string? reasoningEffort,
        Action<string> onChunk,
        CancellationToken cancellationToken = default)
    {
        var requestBody = new Dictionary<string, object?>
        {
            ["model"] = model,
            ["messages"] = ConvertMessages(messages),
            ["stream"] = true
        };

        // A null or empty value leaves the field out of the body entirely.
        if (!string.IsNullOrEmpty(reasoningEffort))
            requestBody["reasoning_effort"] = reasoningEffort;

        using var request = new HttpRequestMessage(HttpMethod.Post, OpenAiApiUrl);
        // The key goes on this request, not on the HttpClient, because the client may be the
        // shared one.
        request.Headers.Add("Authorization", $"Bearer {apiKey}");
        request.Content = new StringContent(
            JsonSerializer.Serialize(requestBody),
            Encoding.UTF8,
            "application/json");

        // ResponseHeadersRead returns as soon as the headers arrive, so the body can be read while
        // the server is still producing it instead of after it is fully buffered.
        using var response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);

        response.EnsureSuccessStatusCode();

        await ReadSseChunksAsync(response, onChunk, cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        if (_shouldDispose)
            _httpClient.Dispose();
    }

    // Формат proxySettings: "host:port:username:password"
    internal static HttpClientHandler CreateProxyHandler(string proxySettings)
    {
        // Validation comes first, so the split below is known to give four non-blank parts and a
        // valid port. Example: "px:3128:user:pass" gives proxy "px:3128" with credentials
        // user/pass.
        if (!TryValidateProxySettings(proxySettings, out var validationError))
            throw new ArgumentException(validationError);

        var parts = proxySettings.Split(':').Select(x => x.Trim()).ToArray();
        var proxy = new WebProxy(parts[0] + ":" + parts[1])
        {
            Credentials = new NetworkCredential(parts[2], parts[3])
        };

        return new HttpClientHandler
        {
            Proxy = proxy,
            UseProxy = true,
            ServerCertificateCustomValidationCallback = (_, _, _, errors) => errors == SslPolicyErrors.None
        };
    }

    internal static bool TryValidateProxySettings(string? proxySettings, out string error)
    {
        error = string.Empty;

        if (string.IsNullOrWhiteSpace(proxySettings))
        {
            error = $"Параметры прокси обязательны. Формат: {ProxySettingsFormat}";
            return false;
        }

        // Each part is trimmed, so "px : 3128 : user : pass" passes validation.
        var parts = proxySettings.Split(':').Select(x => x.Trim()).ToArray();
        if (parts.Length != 4 || parts.Any(string.IsNullOrWhiteSpace))
        {
            error = $"Неверный формат параметров прокси. Ожидается: {ProxySettingsFormat}";
            return false;
        }

        // NumberStyles.None accepts digits only, so "+3128" and "3,128" fail. The range check then
        // rejects "0" and "65536".
        if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var port)
            || port < 1
            || port > 65535)
        {
            error = "Неверный порт прокси. Укажите число от 1 до 65535";
            return false;
        }

        return true;
    }

    internal static async Task ReadSseChunksAsync(
        HttpResponseMessage response,
        Action<string> onChunk,
        CancellationToken cancellationToken)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var reader = new StreamReader(stream);

        // The loop exits quietly when cancellation is seen between lines. If cancellation happens
        // while ReadLineAsync is waiting, that call may throw instead.
        while (!cancellationToken.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            if (line is null)
                break;

            // Blank separator lines, event and comment lines, and "data:" without a following
            // space are all skipped.
            if (!line.StartsWith("data: ", StringComparison.Ordinal))
                continue;

            // Example: the line data: {"choices":[{"delta":{"content":"Hi"}}]} has its
            // six-character prefix removed, is parsed, and calls onChunk("Hi").
            var data = line.Substring(6).Trim();
            if (data == "[DONE]")
                break;

            try
            {
                using var json = JsonDocument.Parse(data);
                if (json.RootElement.TryGetProperty("choices", out var choices) &&
                    choices.ValueKind == JsonValueKind.Array &&
                    choices.GetArrayLength() > 0)
                {
                    var firstChoice = choices[0];
                    if (firstChoice.TryGetProperty("delta", out var delta) &&
                        delta.TryGetProperty("content", out var contentElement) &&
                        contentElement.ValueKind == JsonValueKind.String)
                    {
                        var content = contentElement.GetString();
                        // A delta with no content or an empty string produces no callback. Because
                        // this call is inside the try, an exception from onChunk is caught below
                        // and reading continues.
                        if (!string.IsNullOrEmpty(content))
                            onChunk(content);
                    }
                }
            }
            catch
            {
                // Игнорируем чанки без совместимого choices[0].delta.content.
            }
        }
    }

    /// <summary>
    /// Each item is cast to object so the serializer writes its runtime shape,
    /// {"role":...,"content":...}, with the role mapped by ChatRoleHelper.
    /// </summary>
    private static List<object> ConvertMessages(IEnumerable<ChatHistoryMessage> messages)
    {
        return messages.Select(message => (object)new
        {
            role = ChatRoleHelper.ToApiRole(message.Role),
            content = message.Content
        }).ToList();
    }
}
