/*
 * Reads and writes the user's configuration through GET and PUT requests, each carrying the stored
 * token as a JWT cookie when one is present. On a read, 401 and 403 become
 * UnauthorizedAccessException and any other failure becomes a general exception, so callers can
 * tell auth failures apart. A write returns the configuration the server sends back. Null bodies
 * fall back to a default UserConfig, and every error is logged and rethrown.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using CyroBex.Models;
using CyroBex.Utils;

namespace CyroBex.Services;

/// <summary>
/// Сервис для работы с конфигурацией пользователя
/// </summary>
public class UserConfigService
{
    private readonly HttpClient _httpClient;
    private readonly ITokenStorage _tokenStorage;

    public UserConfigService(ITokenStorage tokenStorage)
    {
        Logger.Debug("Инициализация UserConfigService");
        _tokenStorage = tokenStorage;
        _httpClient = new HttpClient();
        _httpClient.BaseAddress = new Uri("https://api.velbedex.example");
        Logger.Debug("BaseAddress установлен: https://api.velbedex.example");
    }
    
    /// <summary>
    /// Загружает конфигурацию пользователя с сервера
    /// </summary>
    /// <returns>Конфигурация пользователя</returns>
    public async Task<UserConfig> GetConfigAsync()
    {
        try
        {
            Logger.Debug("HTTP GET /api/user-config: запрос конфигурации пользователя с сервера (клиент -> сервер)");
            
            var tokenInfo = _tokenStorage.LoadToken();
            var request = new HttpRequestMessage(HttpMethod.Get, "/api/user-config");
            if (tokenInfo != null && !string.IsNullOrWhiteSpace(tokenInfo.Token))
            {
                request.Headers.Add("Cookie", $"JWT={tokenInfo.Token}");
            }

            // ConfigureAwait(false) means the continuations inside this method do not return to
            // the caller's synchronization context. The caller's own await of this method still
            // resumes as usual.
            var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            
            if (!response.IsSuccessStatusCode)
            {
                Logger.Warning($"Неуспешный статус ответа: {response.StatusCode}");
                // Unauthorized and Forbidden are handled the same way.
                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden || response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // The catch below rethrows this unchanged, so callers still receive the
                    // UnauthorizedAccessException type.
                    throw new UnauthorizedAccessException($"Конфигурация недоступна: {response.StatusCode}");
                }

                throw new Exception($"Ошибка загрузки конфигурации: {response.StatusCode}");
            }
            
            var config = await response.Content.ReadFromJsonAsync<UserConfig>().ConfigureAwait(false);
            Logger.Info($"HTTP GET /api/user-config: конфигурация пользователя получена с сервера (сервер -> клиент)");
            if (config != null)
            {
                // The full config is written to the debug log only when the body was not null.
                Logger.Debug($"UserConfig получен с сервера (JSON): {JsonUtils.ToCompactJson(config)}");
            }
            // A body of literal JSON null yields a default UserConfig rather than null.
            return config ?? new UserConfig();
        }
        catch (Exception ex)
        {
            Logger.Error("Ошибка загрузки конфигурации", ex);
            throw;
        }
    }
    
    /// <summary>
    /// Обновляет конфигурацию пользователя на сервере и возвращает конфигурацию,
    /// которую сервер фактически сохранил.
    /// </summary>
    /// <param name="config">Обновленная конфигурация</param>
    /// <returns>Сохраненная сервером конфигурация</returns>
    public async Task<UserConfig> UpdateConfigAsync(UserConfig config)
    {
        try
        {
            Logger.Debug($"Отправка обновлённой конфигурации пользователя на сервер, selectedPromptId: {config.SelectedPromptId}");
            
            var tokenInfo = _tokenStorage.LoadToken();
            var request = new HttpRequestMessage(HttpMethod.Put, "/api/user-config?notify=false");
            if (tokenInfo != null && !string.IsNullOrWhiteSpace(tokenInfo.Token))
            {
                request.Headers.Add("Cookie", $"JWT={tokenInfo.Token}");
            }

            // The whole object is serialized as the request body.
            request.Content = JsonContent.Create(config);
            var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            
            if (!response.IsSuccessStatusCode)
            {
                Logger.Warning($"Неуспешный статус ответа: {response.StatusCode}");
                throw new Exception($"Ошибка обновления конфигурации: {response.StatusCode}");
            }
            
            var savedConfig = await response.Content.ReadFromJsonAsync<UserConfig>().ConfigureAwait(false);
            Logger.Info($"Конфигурация на сервере успешно сохранена и перечитана клиентом, selectedPromptId (сервер): {savedConfig?.SelectedPromptId}");
            // A null body returns a new default config, not the config that was sent.
            return savedConfig ?? new UserConfig();
        }
        catch (Exception ex)
        {
            Logger.Error("Ошибка обновления конфигурации", ex);
            throw;
        }
    }
}
