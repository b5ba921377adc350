/*
 * Fetches a user's per-model speech-to-text balances in seconds, plus a separate shot balance,
 * from the billing REST endpoints, with retries. It is a lazily created singleton whose HTTP
 * client timeout is read from config on first use.
 */
using Melvalin.Avalonia.Rest;
using System.Text.Json;
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

internal sealed class BalanceService
{
    private static readonly Lazy<BalanceService> LazyInstance = new(() => new BalanceService());

    private readonly HttpClient _httpClient;

    private BalanceService()
    {
        // Timeout comes from HttpClientTimeoutSeconds, default 180 s, and is fixed once the
        // instance exists.
        _httpClient = HttpClientProvider.CreateClient(TimeSpan.FromSeconds(AppState.Config.GetInt("HttpClientTimeoutSeconds", 180)));
    }

    public static BalanceService Instance => LazyInstance.Value;

    public async Task<long> GetBalanceSecondsAsync(string userId)
    {
        var balances = await GetAllBalancesAsync(userId).ConfigureAwait(false);
        var currentModel = GetCurrentSttModel();
        // Uses the entry for the configured STT model. A missing entry or a balance that is not a
        // whole number gives 0.
        var balance = balances.FirstOrDefault(x => x.SttModel == currentModel);
        if (balance == null)
        {
            return 0;
        }

        return long.TryParse(balance.Balance, out var value) ? value : 0;
    }

    public async Task<Dictionary<SttModel, long>> GetAllBalancesSecondsAsync(string userId)
    {
        var balances = await GetAllBalancesAsync(userId).ConfigureAwait(false);
        // If the server lists a model more than once, the first entry wins.
        return balances
            .GroupBy(x => x.SttModel)
            .ToDictionary(
                x => x.Key,
                x => long.TryParse(x.First().Balance, out var value) ? value : 0);
    }

    public async Task<long> GetShotBalanceAsync(string userId)
    {
        var response = await HttpRetryHelper.RunWithRetryAsync(() =>
        {
            var url = $"{ServerUriManager.RestServerUri}/billing/shot_balance?userId={Uri.EscapeDataString(userId)}";
            return _httpClient.GetAsync(url);
        }).ConfigureAwait(false);
        // The body is read whatever the status, as plain text. Anything that isn't an integer
        // gives 0.
        var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        return long.TryParse(content, out var balance) ? balance : 0;
    }

    public async Task<bool> HasAnyPositiveBalanceAsync(string userId)
    {
        // Any failure, network or parsing, counts as no balance, so CanStartSession returns false
        // instead of throwing.
        try
        {
            var balances = await GetAllBalancesAsync(userId).ConfigureAwait(false);
            return balances.Any(x => long.TryParse(x.Balance, out var value) && value > 0);
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> CanStartSession(string userId)
    {
        // A blank user id is refused without a request.
        if (string.IsNullOrWhiteSpace(userId))
        {
            return false;
        }

        return await HasAnyPositiveBalanceAsync(userId).ConfigureAwait(false);
    }

    private async Task<List<BalanceModelDto>> GetAllBalancesAsync(string userId)
    {
        var response = await HttpRetryHelper.RunWithRetryAsync(() =>
        {
            var url = $"{ServerUriManager.RestServerUri}/billing/balances3?userId={Uri.EscapeDataString(userId)}";
            return _httpClient.GetAsync(url);
        }).ConfigureAwait(false);
        var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // Property names match case-insensitively. A null or empty "balances" result becomes an
        // empty list.
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var balancesResponse = JsonSerializer.Deserialize<BalanceResponseDto>(content, options);
        return balancesResponse?.Balances ?? [];
    }

    private static SttModel GetCurrentSttModel()
    {
        // The config value is parsed case-insensitively. An unknown name falls back to
        // MULTI_LANG_STREAM.
        return Enum.TryParse(AppState.Config.GetString("SttModel", SttModel.MULTI_LANG_STREAM.ToString()), true, out SttModel value)
            ? value
            : SttModel.MULTI_LANG_STREAM;
    }

    private sealed class BalanceResponseDto
    {
        public List<BalanceModelDto> Balances { get; set; } = [];
    }

    private sealed class BalanceModelDto
    {
        public SttModel SttModel { get; set; }

        /// <summary>
        /// Kept as a string and parsed by callers, so a non-numeric value reads as 0 rather than
        /// failing deserialization.
        /// </summary>
        public string Balance { get; set; } = "0";
    }
}
