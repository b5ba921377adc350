/*
 * Fetches the user's balance from the API and sends the saved JWT as a cookie. HTTP errors are
 * logged and rethrown.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CyroBex.Models;
using CyroBex.Utils;

namespace CyroBex.Services;

public class BalanceService
{
    private readonly HttpClient _httpClient;
    private readonly ITokenStorage _tokenStorage;

    public BalanceService(ITokenStorage tokenStorage)
    {
        Logger.Debug("Инициализация BalanceService");
        _tokenStorage = tokenStorage;
        _httpClient = new HttpClient();
        _httpClient.BaseAddress = new Uri("https://api.voicehub.example");
        Logger.Debug($"BaseAddress установлен: https://api.voicehub.example");
    }

    public async Task<Balance?> GetBalanceAsync()
    {
        try
        {
            // Получаем токен из хранилища
            var tokenInfo = _tokenStorage.LoadToken();
            
            // Создаем запрос и добавляем cookie с JWT токеном
            var request = new HttpRequestMessage(HttpMethod.Get, "/api/balance");
            // With no saved token the request is still sent, just without a cookie, and the
            // server's status decides the outcome.
            if (tokenInfo != null && !string.IsNullOrWhiteSpace(tokenInfo.Token))
            {
                // The cookie header is set by hand on this request, and the relative path is
                // resolved against the client's BaseAddress.
                request.Headers.Add("Cookie", $"JWT={tokenInfo.Token}");
            }

            var response = await _httpClient.SendAsync(request);
            // A non-success status throws, so BalanceManager does not store a failed response.
            if (!response.IsSuccessStatusCode)
            {
                Logger.Warning($"Неуспешный статус ответа: {response.StatusCode}");
                throw new Exception($"Ошибка загрузки баланса: {response.StatusCode}");
            }

            var balance = await response.Content.ReadFromJsonAsync<Balance>();
            // A null JSON body becomes a zero balance rather than null, so callers get an object
            // whenever the request succeeds.
            if (balance == null)
            {
                balance = new Balance { VoiceBalance = 0L, Tokens = 0L };
            }

            return balance;
        }
        catch (Exception ex)
        {
            Logger.Error("Ошибка получения баланса", ex);
            // The bare throw keeps the original stack trace after logging.
            throw;
        }
    }
}
