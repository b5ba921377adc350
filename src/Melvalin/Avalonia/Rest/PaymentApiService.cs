using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Rest
{
    /// <summary>
    /// Coupon: the purchase goes through a coupon code (Message is the prompt to show) instead of
    /// the payment page.
    /// </summary>
    internal sealed class PaymentTypeResponse
    {
        public bool Coupon { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>
    /// Status of the last payment: pending, processing, succeeded or canceled.
    /// </summary>
    internal sealed class PaymentStatusResponse
    {
        public string? Status { get; set; }
    }

    /// <summary>
    /// Subscription purchase: the payment type, coupon codes, the payment page and its status.
    /// Failures are logged and reported as null or false.
    /// </summary>
    internal sealed class PaymentApiService
    {
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
        private readonly HttpClient _httpClient = HttpClientProvider.GetClient();

        public async Task<PaymentTypeResponse?> CheckPaymentTypeAsync()
        {
            // Any exception, including one from reading a malformed body, is logged and turned
            // into null.
            try
            {
                using var response = await HttpRetryHelper.RunWithRetryAsync(() =>
                    _httpClient.GetAsync(Const.REST_SERVER_URI + "/billing/payment/type?userId=" + Uri.EscapeDataString(Melvalin.Avalonia.Services.AppState.UserId))).ConfigureAwait(false);
                return await response.Content.ReadFromJsonAsync<PaymentTypeResponse>(JsonOptions).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Melvalin.Avalonia.Services.LogHelper.Log("[Payment] Payment type check failed: " + ex.Message, ex);
                return null;
            }
        }

        public async Task<bool> ApplyCouponAsync(string coupon)
        {
            try
            {
                // This call is not retried, unlike the payment type check.
                using var response = await _httpClient.PostAsJsonAsync(Const.REST_SERVER_URI + "/billing/payment/coupon", new { userId = Melvalin.Avalonia.Services.AppState.UserId, coupon }).ConfigureAwait(false);
                // True only for a 2xx answer whose body parses as a boolean true. "True" and "
                // true " count, and anything else gives false.
                return response.IsSuccessStatusCode
                       && bool.TryParse((await response.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim(), out var applied)
                       && applied;
            }
            catch (Exception ex)
            {
                Melvalin.Avalonia.Services.LogHelper.Log("[Payment] Coupon check failed: " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// The payment page address, or null when the server gives none.
        /// </summary>
        public async Task<string?> GetPurchaseLinkAsync(string userId, string language, bool renewal)
        {
            try
            {
                // bool.ToString gives "True", so the value is lowered to send renewal=true or
                // renewal=false.
                var url = $"{Const.REST_SERVER_URI}/billing/payment/link?userId={Uri.EscapeDataString(userId)}&lang={Uri.EscapeDataString(language)}&renewal={renewal.ToString().ToLowerInvariant()}";
                using var response = await HttpRetryHelper.RunWithRetryAsync(() => _httpClient.GetAsync(url)).ConfigureAwait(false);
                // The link may arrive bare or as a JSON string. Stripping the quotes turns a body
                // of "\"abc\"" into abc.
                var link = (await response.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim().Trim('"');
                return string.IsNullOrWhiteSpace(link) ? null : link;
            }
            catch (Exception ex)
            {
                Melvalin.Avalonia.Services.LogHelper.Log("[Payment] Payment link request failed: " + ex.Message, ex);
                return null;
            }
        }

        public async Task<PaymentStatusResponse?> GetLastPaymentStatusAsync(string userId, long elapsedSeconds)
        {
            try
            {
                var url = $"{Const.REST_SERVER_URI}/billing/payment/last_status?userId={Uri.EscapeDataString(userId)}&elapsedSeconds={elapsedSeconds}";
                // This call is not retried. A non-2xx answer gives null, the same as a failed
                // request.
                using var response = await _httpClient.GetAsync(url).ConfigureAwait(false);
                return response.IsSuccessStatusCode
                    ? await response.Content.ReadFromJsonAsync<PaymentStatusResponse>(JsonOptions).ConfigureAwait(false)
                    : null;
            }
            catch (Exception ex)
            {
                Melvalin.Avalonia.Services.LogHelper.Log("[Payment] Payment status request failed: " + ex.Message, ex);
                return null;
            }
        }
    }
}
