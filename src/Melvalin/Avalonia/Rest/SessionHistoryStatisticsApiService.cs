/*
 * Sends session history text to the server's statistics endpoint and returns the statistics it
 * generates. The request goes through the retry helper, which calls the lambda for each attempt,
 * so the URI, language and body are built anew from the current page context each time. The HTTP
 * client is either passed in and left to its owner, or created here with a five-minute timeout and
 * disposed with the service.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Rest
{
    internal sealed class SessionHistoryStatisticsApiService : IDisposable
    {
        /// <summary>
        /// Web defaults give camelCase names, and case-insensitive matching is set explicitly for
        /// reading the response.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true
        };

        private readonly HttpClient _httpClient;
        /// <summary>
        /// True only when the client was created here; Dispose releases only such a client.
        /// </summary>
        private readonly bool _ownsHttpClient;

        public SessionHistoryStatisticsApiService(HttpClient? httpClient = null)
        {
            _ownsHttpClient = httpClient is null;
            _httpClient = httpClient ?? HttpClientProvider.CreateClient(TimeSpan.FromMinutes(5));
        }

        public async Task<SessionHistoryStatistics> GenerateAsync(
            string historyText,
            CancellationToken cancellationToken = default)
        {
            // Empty or whitespace history is rejected before any network call.
            if (string.IsNullOrWhiteSpace(historyText))
            {
                throw new ArgumentException("Session history is empty.", nameof(historyText));
            }

            using HttpResponseMessage response = await HttpRetryHelper.RunWithRetryAsync(() =>
            {
                // Checked at the start of each attempt, so a cancelled call doesn't start another
                // retry.
                cancellationToken.ThrowIfCancellationRequested();
                // The language goes both in the query string and in the body.
                string language = ExternalPageContext.CurrentLanguageTag;
                var requestUri = ExternalPageContext.CurrentServerUri
                                 + "/ephemeral/statistics/generate?lang="
                                 + Uri.EscapeDataString(language);
                var request = new SessionHistoryStatisticsRequest(historyText, language);
                return _httpClient.PostAsJsonAsync(requestUri, request, JsonOptions, cancellationToken);
            }).ConfigureAwait(false);

            var payload = await response.Content
                .ReadFromJsonAsync<SessionHistoryStatisticsResponse>(JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            // A null body or a body without statistics becomes an exception, so callers never get
            // null.
            return payload?.Statistics
                   ?? throw new InvalidOperationException("The server returned an empty statistics response.");
        }

        public void Dispose()
        {
            if (_ownsHttpClient)
            {
                _httpClient.Dispose();
            }
        }

        /// <summary>
        /// Explicit JSON names fix the body fields as historyText and language.
        /// </summary>
        private sealed record SessionHistoryStatisticsRequest(
            [property: JsonPropertyName("historyText")] string HistoryText,
            [property: JsonPropertyName("language")] string Language);
    }
}
