/*
 * Signs a user in with email and password, takes the JWT from the response's JWT cookie, reads its
 * expiry from the payload and saves it through ITokenStorage. LoginAsync chains the POST,
 * error-message extraction, cookie parsing and ParseJwtToken, then adds userId and email from the
 * JSON body before saving. GetStoredToken and IsTokenValid read back and check that saved
 * TokenInfo, and LogoutAsync notifies the server and then clears storage. One HttpClient is
 * created per instance and used by all of its calls.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CyroBex.Models;
using CyroBex.Utils;

namespace CyroBex.Services
{
public class AuthService
{
    /// <summary>
    /// JSON body of the login POST; JsonPropertyName fixes the lowercase field names the server
    /// expects.
    /// </summary>
    public class LoginRequest
    {
        [JsonPropertyName("email")]
        public string Email { get; set; } = string.Empty;

        [JsonPropertyName("password")]
        public string Password { get; set; } = string.Empty;
    }

    /// <summary>
    /// Only userId and email are read from the response body; the token itself comes from a cookie
    /// header, not from this object.
    /// </summary>
    public class LoginResponse
    {
        [JsonPropertyName("userId")]
        public string UserId { get; set; } = string.Empty;

        [JsonPropertyName("email")]
        public string Email { get; set; } = string.Empty;
    }

    private readonly HttpClient _httpClient;
    private readonly ITokenStorage _tokenStorage;

    public AuthService(ITokenStorage tokenStorage)
    {
        Logger.Debug("Инициализация AuthService");
        _tokenStorage = tokenStorage;
        _httpClient = new HttpClient();
        _httpClient.BaseAddress = new Uri("https://api.voicehub.example");
        Logger.Debug($"BaseAddress установлен: https://api.voicehub.example");
    }

    public async Task<TokenInfo> LoginAsync(string email, string password)
    {
        Logger.Debug($"Начало процесса входа для email: {email}");
        try
        {
            var loginRequest = new LoginRequest
            {
                Email = email,
                Password = password
            };

            Logger.Debug("Отправка запроса на /api/auth/login");
            var response = await _httpClient.PostAsJsonAsync("/api/auth/login", loginRequest);
            
            if (!response.IsSuccessStatusCode)
            {
                Logger.Warning($"Неуспешный статус ответа: {response.StatusCode}");
                var errorContent = await response.Content.ReadAsStringAsync();
                
                // Попытка распарсить ошибку из ответа
                try
                {
                    // A JSON error body with a message field becomes the exception text. A body
                    // that is not JSON, or JSON without message, falls through to the raw-content
                    // exception below. The exception thrown inside is not a JsonException, so it
                    // leaves this try and is then wrapped by the outer catch.
                    var errorJson = System.Text.Json.JsonDocument.Parse(errorContent);
                    if (errorJson.RootElement.TryGetProperty("message", out var messageElement))
                    {
                        var errorMessage = messageElement.GetString() ?? "Ошибка входа";
                        Logger.Error($"Ошибка входа: {errorMessage}");
                        throw new Exception(errorMessage);
                    }
                }
                catch (JsonException)
                {
                    // Если не удалось распарсить, используем содержимое как есть
                }
                
                Logger.Error($"Ошибка входа: {errorContent}");
                throw new Exception($"Ошибка входа: {errorContent}");
            }

            // Читаем ответ, который содержит userId и email
            var loginResponse = await response.Content.ReadFromJsonAsync<LoginResponse>();
            // ReadFromJsonAsync gives null for a literal null body; a malformed body throws
            // instead and is wrapped by the outer catch.
            if (loginResponse == null)
            {
                throw new Exception("Не удалось получить данные пользователя");
            }

            // Извлекаем токен из Set-Cookie заголовка
            string? token = null;
            if (response.Headers.TryGetValues("Set-Cookie", out var cookies))
            {
                foreach (var cookie in cookies)
                {
                    // Only the first Set-Cookie value starting with "JWT=" is used, and the check
                    // is case-sensitive. Example: "JWT=aaa.bbb.ccc; path=/; HttpOnly" splits at
                    // ';' to "JWT=aaa.bbb.ccc", and Substring(4) leaves "aaa.bbb.ccc".
                    if (cookie.StartsWith("JWT="))
                    {
                        // Извлекаем токен из cookie (формат: JWT=token; path=/; ...)
                        token = cookie.Split(';')[0].Substring(4); // Убираем "JWT=" и берем до первого ';'
                        break;
                    }
                }
            }

            // This also covers a cookie like "JWT=; path=/", whose extracted token is empty.
            if (string.IsNullOrEmpty(token))
            {
                Logger.Error("Токен не найден в ответе сервера");
                throw new Exception("Токен не найден в ответе сервера. Проверьте, что сервер возвращает токен в cookie.");
            }

            Logger.Debug("Парсинг JWT токена");
            // Парсим JWT токен, чтобы получить информацию о сроке действия
            var tokenInfo = ParseJwtToken(token);
            // Expiry comes from the token and identity from the response body; both are set before
            // the token is saved.
            tokenInfo.UserId = loginResponse.UserId;
            tokenInfo.Email = loginResponse.Email;

            Logger.Debug($"Сохранение токена для userId: {tokenInfo.UserId}");
            // Сохраняем токен
            _tokenStorage.SaveToken(tokenInfo);

            Logger.Info($"Токен успешно сохранен для userId: {tokenInfo.UserId}");
            return tokenInfo;
        }
        catch (Exception ex)
        {
            // Every failure in the method, including the exceptions thrown above, reaches the
            // caller wrapped once more with an extra prefix. InnerException keeps the original
            // exception.
            throw new Exception($"Ошибка при входе: {ex.Message}", ex);
        }
    }

    public TokenInfo? GetStoredToken()
    {
        Logger.Debug("Загрузка сохраненного токена");
        var token = _tokenStorage.LoadToken();
        if (token != null)
        {
            Logger.Debug($"Токен загружен, userId: {token.UserId}, expiresAt: {token.ExpiresAt}");
        }
        else
        {
            Logger.Debug("Сохраненный токен не найден");
        }
        return token;
    }

    /// <summary>
    /// ExpiresAt holds the UTC time from the token's exp, so it is compared with UtcNow. A token
    /// stops being valid at its exact expiry second, because equality returns false.
    /// </summary>
    public bool IsTokenValid(TokenInfo? tokenInfo)
    {
        if (tokenInfo == null)
        {
            Logger.Debug("Проверка токена: токен равен null");
            return false;
        }
        
        var isValid = DateTime.UtcNow < tokenInfo.ExpiresAt;
        Logger.Debug($"Проверка токена: isValid={isValid}, expiresAt={tokenInfo.ExpiresAt}, now={DateTime.UtcNow}");
        return isValid;
    }

    public async Task LogoutAsync()
    {
        try
        {
            Logger.Info("Выход из системы: запрос /api/auth/logout");
            var response = await _httpClient.PostAsync("/api/auth/logout", null);
            if (!response.IsSuccessStatusCode)
            {
                Logger.Warning($"Ответ logout: {response.StatusCode}");
            }
        }
        catch (Exception ex)
        {
            Logger.Warning($"Ошибка вызова logout: {ex.Message}");
        }

        Logger.Info("Очистка сохраненного токена");
        // Storage is cleared even if the logout request threw or returned an error status, since
        // those cases are only logged.
        _tokenStorage.ClearToken();
    }

    private TokenInfo ParseJwtToken(string token)
    {
        try
        {
            // A compact JWT has three dot-separated parts: header, payload and signature. Only the
            // payload is decoded here.
            var parts = token.Split('.');
            if (parts.Length != 3)
            {
                throw new Exception("Неверный формат JWT токена");
            }

            // Декодируем payload
            var payload = parts[1];
            // JWT использует base64url
            payload = payload.Replace('-', '+').Replace('_', '/');
            // Добавляем padding если необходимо
            switch (payload.Length % 4)
            {
                case 2: payload += "=="; break;
                case 3: payload += "="; break;
            }

            var payloadBytes = Convert.FromBase64String(payload);
            var payloadJson = System.Text.Encoding.UTF8.GetString(payloadBytes);

            // Парсим expiration time
            var jsonDoc = System.Text.Json.JsonDocument.Parse(payloadJson);
            if (!jsonDoc.RootElement.TryGetProperty("exp", out var expElement))
            {
                throw new Exception("Токен не содержит срок действия");
            }

            // exp is in seconds since the Unix epoch. GetInt64 throws if it is not an integer
            // number, and that exception is wrapped below.
            var expUnix = expElement.GetInt64();
            var expiresAt = DateTimeOffset.FromUnixTimeSeconds(expUnix).DateTime;

            return new TokenInfo
            {
                Token = token,
                ExpiresAt = expiresAt
            };
        }
        catch (Exception ex)
        {
            throw new Exception($"Ошибка при парсинге JWT токена: {ex.Message}", ex);
        }
    }
}
}
