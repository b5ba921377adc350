/*
 * Calls the billing REST endpoints to start and end a session and to fetch the last history entry.
 * Each call goes through the retry helper on a shared HTTP client. No failure escapes these
 * methods: any exception, including a non-success status, is logged and turned into false or null.
 * These requests use the constant REST server address rather than the resolved server URI.
 */
using Avalonia.Threading;
using Melvalin.Avalonia.Models;
using System.Net.Http.Json;
using Melvalin.Avalonia.Rest;

namespace Melvalin.Avalonia.Services;

internal sealed class BillingClient
{
    private readonly HttpClient _httpClient = HttpClientProvider.GetClient();

    public async Task<bool> StartSessionAsync(string userId, SttModel sttModel)
    {
        try
        {
            using var response = await HttpRetryHelper.RunWithRetryAsync(() =>
            {
                // The STT model and domain are put into the query as they format, without
                // escaping; only the user id is escaped.
                var url = $"{Const.REST_SERVER_URI}/billing/session/start?userId={Uri.EscapeDataString(userId)}&sttModel={sttModel}&domain={ClientDomainSettings.CurrentDomain}";
                return _httpClient.PostAsync(url, null);
            }).ConfigureAwait(false);
            // A non-2xx status throws here, and the catch below turns it into false.
            response.EnsureSuccessStatusCode();
            return true;
        }
        catch (Exception exception)
        {
            LogHelper.Log($"Billing session start failed: {exception.Message}");
            return false;
        }
    }

    public async Task<bool> EndSessionAsync(string userId, ApplicationMode appMode, string clientVersion)
    {
        try
        {
            using var response = await HttpRetryHelper.RunWithRetryAsync(() =>
            {
                // The client version is escaped because it is free text; the app mode is inserted
                // as its enum name.
                var url = $"{Const.REST_SERVER_URI}/billing/session/end?userId={Uri.EscapeDataString(userId)}&appMode={appMode}&clientVersion={Uri.EscapeDataString(clientVersion)}&domain={ClientDomainSettings.CurrentDomain}";
                return _httpClient.PostAsync(url, null);
            }).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return true;
        }
        catch (Exception exception)
        {
            LogHelper.Log($"Billing session end failed: {exception.Message}");
            return false;
        }
    }

    public async Task<LastBillingHistoryDto?> GetLastHistoryAsync(string userId, string action, string mode)
    {
        try
        {
            using var response = await HttpRetryHelper.RunWithRetryAsync(() =>
            {
                var url = $"{Const.REST_SERVER_URI}/billing/last_history?userId={Uri.EscapeDataString(userId)}&action={Uri.EscapeDataString(action)}&mode={Uri.EscapeDataString(mode)}";
                return _httpClient.GetAsync(url);
            }).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // ReadFromJsonAsync uses web defaults, so camelCase JSON names bind to these
            // properties. A failed read also returns null through the catch.
            return await response.Content.ReadFromJsonAsync<LastBillingHistoryDto>().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            LogHelper.Log($"Last billing history load failed: {exception.Message}");
            return null;
        }
    }
}

/// <summary>
/// Result of the last-history request, holding two second counts as whole numbers.
/// </summary>
internal sealed class LastBillingHistoryDto
{
    public long ActualSeconds { get; set; }
    public long BillingSeconds { get; set; }
}
