using System.Net.Http.Json;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// The user's subscriptions as the server last reported them; none until the first refresh.
/// </summary>
internal static class SubscriptionService
{
    private static List<UserSubscriptionResponse> _subscriptions = [];
    private static string _userId = string.Empty;

    public static async Task RefreshSubscriptionsAsync(string userId)
    {
        var url = $"{Const.REST_SERVER_URI}/billing/subscriptions?userId={Uri.EscapeDataString(userId)}";
        using var response = await HttpRetryHelper.RunWithRetryAsync(() => HttpClientProvider.GetClient().GetAsync(url)).ConfigureAwait(false);
        _subscriptions = await response.Content.ReadFromJsonAsync<List<UserSubscriptionResponse>>().ConfigureAwait(false) ?? [];
        _userId = userId;
    }

    public static UserSubscriptionResponse? GetSubscriptionByType(SubscriptionType type)
        => _subscriptions.FirstOrDefault(x => x.SubscriptionType == type);

    /// <summary>
    /// True only for the user of the last refresh and a subscription that has not ended.
    /// </summary>
    public static bool IsSubscriptionExists(string userId, SubscriptionType type)
        => string.Equals(userId, _userId, StringComparison.Ordinal)
           && GetSubscriptionByType(type) is { } subscription
           && subscription.EndDate > DateTime.UtcNow;
}
