using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Rest
{
    /// <summary>
    /// AI models the server offers for answers and for screenshots (GET /api/ai-models/answer|shot).
    /// </summary>
    internal sealed class AiModelsApiService
    {
        /// <summary>
        /// Web defaults map camelCase JSON fields onto the PascalCase properties, ignoring case.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
        private readonly HttpClient _httpClient = HttpClientProvider.GetClient();

        public Task<List<AiModelDto>> GetAnswerModelsAsync(string userId, string language) => GetModelsAsync("answer", userId, language);

        public Task<List<AiModelDto>> GetShotModelsAsync(string userId, string language) => GetModelsAsync("shot", userId, language);

        /// <summary>
        /// kind is the path segment, "answer" or "shot". userId and language are escaped, so "en
        /// US" is sent as "en%20US".
        /// </summary>
        private async Task<List<AiModelDto>> GetModelsAsync(string kind, string userId, string language)
        {
            using HttpResponseMessage response = await HttpRetryHelper.RunWithRetryAsync(() =>
                _httpClient.GetAsync(Const.REST_SERVER_URI + "/api/ai-models/" + kind
                                     + "?userId=" + Uri.EscapeDataString(userId)
                                     + "&lang=" + Uri.EscapeDataString(language)
                                     + "&domain=" + ClientDomainSettings.CurrentDomain)).ConfigureAwait(false);
            // A JSON null body gives an empty list rather than null.
            return await response.Content.ReadFromJsonAsync<List<AiModelDto>>(JsonOptions).ConfigureAwait(false) ?? [];
        }
    }

    /// <summary>
    /// Models behind each response mode for this client's domain (GET /api/ai-response-modes).
    /// </summary>
    internal sealed class AiResponseModeApiService
    {
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
        private readonly HttpClient _httpClient = HttpClientProvider.GetClient();

        public async Task<AiResponseModeOptionsDto> GetOptionsAsync()
        {
            using HttpResponseMessage response = await HttpRetryHelper.RunWithRetryAsync(() =>
                _httpClient.GetAsync(Const.REST_SERVER_URI + "/api/ai-response-modes?domain=" + ClientDomainSettings.CurrentDomain)).ConfigureAwait(false);
            // Unlike the model lists, a null body throws here, so callers never get a null options
            // object.
            return await response.Content.ReadFromJsonAsync<AiResponseModeOptionsDto>(JsonOptions).ConfigureAwait(false)
                   ?? throw new InvalidOperationException("The AI response mode endpoint returned an empty response.");
        }
    }

    /// <summary>
    /// Asks the server to prepare recognition hints from a saved template (POST /api/stt-prompt/process).
    /// </summary>
    internal sealed class SttPromptApiService
    {
        private readonly HttpClient _httpClient = HttpClientProvider.GetClient();

        public async Task ProcessTemplateAsync(string userId, string description)
        {
            using HttpResponseMessage response = await HttpRetryHelper.RunWithRetryAsync(() =>
                _httpClient.PostAsJsonAsync(Const.REST_SERVER_URI + "/api/stt-prompt/process", new { userId, description })).ConfigureAwait(false);
        }
    }
}
