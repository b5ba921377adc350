/*
 * Runs the same streaming flow as the OpenAI client against the OpenRouter endpoint, reusing that
 * client's proxy handler builder and server-sent event parser. It differs only in the endpoint,
 * the shape of the reasoning field and two extra headers naming the calling app. Disposal again
 * releases only a proxy client it created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Rest;

internal sealed class DirectOpenRouterClient : IDisposable
{
    private const string OpenRouterApiUrl = "https://openrouter.ai/api/v1/chat/completions";

    private readonly HttpClient _httpClient;
    private readonly bool _shouldDispose;

    public DirectOpenRouterClient(string? proxySettings = null)
    {
        if (!string.IsNullOrWhiteSpace(proxySettings))
        {
            // Invalid proxy settings throw ArgumentException here, raised by the shared validator.
            _httpClient = new HttpClient(DirectOpenAiClient.CreateProxyHandler(proxySettings))
            {
                Timeout = TimeSpan.FromMinutes(3)
            };
            _shouldDispose = true;
            return;
        }

        _httpClient = HttpClientProvider.GetClient();
    }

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

        if (!string.IsNullOrEmpty(reasoningEffort))
            requestBody["reasoning"] = new { enabled = true, effort = reasoningEffort };

        using var request = new HttpRequestMessage(HttpMethod.Post, OpenRouterApiUrl);
        request.Headers.Add("Authorization", $"Bearer {apiKey}");
        request.Headers.Add("HTTP-Referer", "https://velbedex.example");
        // Both headers are added per request, so the shared client is not changed.
        request.Headers.Add("X-Title", Const.APP_NAME);
        request.Content = new StringContent(
            JsonSerializer.Serialize(requestBody),
            Encoding.UTF8,
            "application/json");

        using var response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);

        response.EnsureSuccessStatusCode();

        // Only string choices[0].delta.content values reach onChunk, and [DONE] ends the read.
        await DirectOpenAiClient.ReadSseChunksAsync(response, onChunk, cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        if (_shouldDispose)
            _httpClient.Dispose();
    }

    private static List<object> ConvertMessages(IEnumerable<ChatHistoryMessage> messages)
    {
        return messages.Select(message => (object)new
        {
            role = ChatRoleHelper.ToApiRole(message.Role),
            content = message.Content
        }).ToList();
    }
}
