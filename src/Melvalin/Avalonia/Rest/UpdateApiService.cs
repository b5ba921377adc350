/*
 * Asks the REST server whether a client update exists for the given version, passing user,
 * language, source and domain as query values, and returns the deserialized reply.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Rest
{
    /// <summary>
    /// Запрос обновления клиента (GET /api/updates/{version}).
    /// </summary>
    internal sealed class UpdateApiService
    {
        private readonly HttpClient _httpClient = HttpClientProvider.CreateClient();

        public async Task<UpdateResponseDto> GetUpdatesAsync(
            string version,
            string userId,
            string language,
            string source,
            Domain domain,
            string token)
        {
            // Every value is URL-escaped, and the domain enum is sent as its name.
            var url = Const.REST_SERVER_URI + "/api/updates/" + Uri.EscapeDataString(version)
                      + "?userId=" + Uri.EscapeDataString(userId)
                      + "&lang=" + Uri.EscapeDataString(language)
                      + "&source=" + Uri.EscapeDataString(source)
                      + "&domain=" + Uri.EscapeDataString(domain.ToString());

            using HttpResponseMessage response = await HttpRetryHelper.RunWithRetryAsync(() =>
            {
                // A fresh request is built per attempt because HttpClient can't send the same
                // HttpRequestMessage twice.
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                // With a blank token, the request is sent without an Authorization header.
                if (!string.IsNullOrWhiteSpace(token))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }

                return _httpClient.SendAsync(request);
            }).ConfigureAwait(false);

            // Property names are matched case-insensitively, and a JSON null body gives null.
            return await response.Content.ReadFromJsonAsync<UpdateResponseDto>(
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }).ConfigureAwait(false);
        }
    }
}
