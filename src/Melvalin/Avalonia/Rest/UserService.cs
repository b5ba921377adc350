/*
 * Looks up a user's uiUserId on the REST server through the retry helper and returns the response
 * body as a plain string.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Rest
{
    /// <summary>
    /// Пользовательские REST-вызовы (например, проверка темы через <c>uiUserId</c>).
    /// </summary>
    internal sealed class UserService
    {
        private readonly HttpClient _httpClient = HttpClientProvider.GetClient();

        public async Task<string> GetUiUserIdAsync(string userId)
        {
            // A blank id returns an empty string without any request.
            if (string.IsNullOrWhiteSpace(userId))
            {
                return string.Empty;
            }

            HttpResponseMessage response = await HttpRetryHelper.RunWithRetryAsync(() =>
            {
                var url = Const.REST_SERVER_URI + "/user/" + Uri.EscapeDataString(userId) + "/uiUserId";
                return _httpClient.GetAsync(url);
            }).ConfigureAwait(false);

            string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Surrounding double quotes are stripped, so a JSON string body "abc" becomes abc.
            return raw.Trim('"');
        }
    }
}
