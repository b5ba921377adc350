/*
 * Finds which server holds a user's data and makes it the current host. A host already saved in
 * ApiWithUserData is used directly, with no network call. Otherwise each known host is asked in
 * turn through POST /user/exist with the user id or email, and the first host that answers exist:
 * true is chosen. The chosen host is applied through ServerUriManager and, unless it is the api1
 * host, saved to the configuration so that later calls skip the probe. When no host confirms the
 * user, the current host is left unchanged.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Rest
{
    /// <summary>
    /// Автопоиск сервера, где расположены данные пользователя (ApiWithUserData).
    /// </summary>
    internal static class UserDataServerResolver
    {
        private static readonly HttpClient HttpClient = HttpClientProvider.GetClient();

        /// <summary>
        /// Для активного userId без ApiWithUserData: ищет сервер и сохраняет адрес.
        /// </summary>
        public static async Task EnsureServerForUserByUserIdAsync(string userId)
        {
            if (string.IsNullOrWhiteSpace(userId))
            {
                return;
            }

            string configured = AppState.Config.GetString(nameof(RuntimeConfiguration.ApiWithUserData), string.Empty);
            if (!string.IsNullOrWhiteSpace(configured))
            {
                LogHelper.Log($"[UserDataServer] Using configured host for userId={LogSanitizer.ShortId(userId)}: {configured}");
                ServerUriManager.SetCurrentHost(configured);
                return;
            }

            LogHelper.Log($"[UserDataServer] Detecting host by userId={LogSanitizer.ShortId(userId)}");
            // Only the user id is sent here, and the email stays null.
            await TryDetectAndSaveAsync(userId, null).ConfigureAwait(false);
        }

        /// <summary>
        /// Для входа по email без ApiWithUserData: ищет сервер и сохраняет адрес.
        /// </summary>
        public static async Task EnsureServerForUserByEmailAsync(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return;
            }

            string configured = AppState.Config.GetString(nameof(RuntimeConfiguration.ApiWithUserData), string.Empty);
            if (!string.IsNullOrWhiteSpace(configured))
            {
                LogHelper.Log($"[UserDataServer] Using configured host for email={LogSanitizer.MaskEmail(email)}: {configured}");
                ServerUriManager.SetCurrentHost(configured);
                return;
            }

            LogHelper.Log($"[UserDataServer] Detecting host by email={LogSanitizer.MaskEmail(email)}");
            // Only the email is sent here, and the user id stays null.
            await TryDetectAndSaveAsync(null, email).ConfigureAwait(false);
        }

        private static async Task TryDetectAndSaveAsync(string? userId, string? email)
        {
            string? detected = await DetectApiWithUserDataAsync(userId, email).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(detected))
            {
                LogHelper.Log($"[UserDataServer] Host was not detected; current host remains {ServerUriManager.RestServerUri}");
                return;
            }

            LogHelper.Log($"[UserDataServer] Detected host: {detected}");
            ServerUriManager.SetCurrentHost(detected);
            // The api1 host is applied for this run but not saved, so the next call probes again.
            if (!detected.Contains("api1.melvalin.com", StringComparison.OrdinalIgnoreCase))
            {
                AppState.Config.SetString(nameof(RuntimeConfiguration.ApiWithUserData), detected);
                AppState.Config.Save();
            }
        }

        private static async Task<string?> DetectApiWithUserDataAsync(string? userId, string? email)
        {
            // Without any identifier there is nothing to ask, so no request is made.
            if (string.IsNullOrWhiteSpace(userId) && string.IsNullOrWhiteSpace(email))
            {
                return null;
            }

            List<string> hosts = BuildUniqueHostList();
            // Hosts are tried one by one in list order, and the loop stops at the first
            // confirmation.
            foreach (var host in hosts)
            {
                try
                {
                    string baseUri = NormalizeHost(host);
                    LogHelper.Log($"[UserDataServer] Checking host: {baseUri}");
                    HttpResponseMessage response = await HttpClient
                        .PostAsJsonAsync(baseUri + "/user/exist", new { userId, email })
                        .ConfigureAwait(false);
                    // A failed status, an empty body, a missing exist property or a non-boolean
                    // exist value moves on to the next host.
                    if (!response.IsSuccessStatusCode)
                    {
                        continue;
                    }

                    string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                        continue;
                    }

                    using JsonDocument doc = JsonDocument.Parse(raw);
                    if (!doc.RootElement.TryGetProperty("exist", out var existProp))
                    {
                        continue;
                    }

                    if ((existProp.ValueKind == JsonValueKind.True || existProp.ValueKind == JsonValueKind.False)
                        && existProp.GetBoolean())
                    {
                        // The host is returned in normalized form, which is the form that gets
                        // applied and saved.
                        return baseUri;
                    }
                }
                catch (Exception ex)
                {
                    // A network or JSON error on one host is logged, and the next host is tried.
                    LogHelper.Log($"[UserDataServer] Host check failed for {host}: {ex.Message}");
                }
            }

            return null;
        }

        private static List<string> BuildUniqueHostList()
        {
            var hosts = new List<string>();
            // Duplicates are dropped case-insensitively.
            AddHosts("https://api.melvalin.com,https://api1.melvalin.com", hosts);

            int api1Index = hosts.FindIndex(
                h => h.Contains("api1.melvalin.com", StringComparison.OrdinalIgnoreCase));
            // Keeps the api1 host at the end whatever order the list has, so it is asked last;
            // with the current list it is already last and nothing moves.
            if (api1Index >= 0 && api1Index != hosts.Count - 1)
            {
                string api1 = hosts[api1Index];
                hosts.RemoveAt(api1Index);
                hosts.Add(api1);
            }

            return hosts;
        }

        private static void AddHosts(string csv, List<string> hosts)
        {
            // Empty entries are skipped and each entry is trimmed.
            string[] parts = csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                string host = parts[i];
                if (!hosts.Exists(x => string.Equals(x, host, StringComparison.OrdinalIgnoreCase)))
                {
                    hosts.Add(host);
                }
            }
        }

        private static string NormalizeHost(string host)
        {
            string value = host.Trim().TrimEnd('/');
            if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                value = "https://" + value;
            }

            return value;
        }
    }
}
