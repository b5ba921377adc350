/*
 * Reads, sets and clears a user's Telegram username on the REST server using the shared HTTP
 * client, with each call going through the retry helper. Reading returns the username with its
 * approval flag and lets errors propagate. Connecting and disconnecting return the server's
 * true/false reply and turn any exception into false.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Rest
{
    /// <summary>
    /// Пользовательская настройка Telegram username (get/connect/disconnect).
    /// </summary>
    internal sealed class TelegramApiClient
    {
        private readonly HttpClient _httpClient = HttpClientProvider.GetClient();

        public async Task<(string Telegram, bool Approved)> GetTelegramAsync(string userId)
        {
            HttpResponseMessage response = await HttpRetryHelper.RunWithRetryAsync(() =>
            {
                var url = Const.REST_SERVER_URI + "/api/telegram/get?userId=" + Uri.EscapeDataString(userId);
                return _httpClient.GetAsync(url);
            }).ConfigureAwait(false);

            using JsonDocument doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            // A missing property or a JSON null gives an empty username.
            string telegram = doc.RootElement.TryGetProperty("telegram", out var t) ? t.GetString() : string.Empty;
            // A missing approved property gives false.
            bool approved = doc.RootElement.TryGetProperty("approved", out var a) && a.GetBoolean();
            return (telegram ?? string.Empty, approved);
        }

        public async Task<bool> ConnectAsync(string userId, string telegram)
        {
            try
            {
                HttpResponseMessage response = await HttpRetryHelper.RunWithRetryAsync(() =>
                    _httpClient.PostAsJsonAsync(Const.REST_SERVER_URI + "/api/telegram/connect", new { userId, telegram })).ConfigureAwait(false);
                return await ReadBoolAsync(response).ConfigureAwait(false);
            }
            catch
            {
                // Any failure, including a request that still fails after retries, yields false.
                return false;
            }
        }

        public async Task<bool> DisconnectAsync(string userId)
        {
            try
            {
                HttpResponseMessage response = await HttpRetryHelper.RunWithRetryAsync(() =>
                    _httpClient.PostAsJsonAsync(Const.REST_SERVER_URI + "/api/telegram/disconnect", new { userId })).ConfigureAwait(false);
                return await ReadBoolAsync(response).ConfigureAwait(false);
            }
            catch
            {
                return false;
            }
        }

        private static async Task<bool> ReadBoolAsync(HttpResponseMessage response)
        {
            // The result depends only on the body text. bool.TryParse accepts true or false in any
            // case with surrounding whitespace, and any other body, including a quoted "true",
            // gives false.
            string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return bool.TryParse(raw, out bool value) && value;
        }
    }
}
