/*
 * Sends the sign-in, registration and password-reset requests to the REST backend and turns
 * failures of the HTTP exchange into response objects instead of exceptions. Each public method
 * builds its request object and passes SendWithFailoverAsync a lambda that joins the base host
 * current at that moment with a fixed path. A non-success status is mapped through
 * ReadErrorMessageAsync, a null body gets a fixed message, and timeouts, connection errors and
 * other exceptions each get their own message. The host is read from ServerUriManager on every
 * attempt, so a host switch made during failover redirects the next attempt.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using ChatWindow.Localization;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Utils;

namespace Melvalin.Avalonia.Rest;

internal sealed class AuthApiService
{
    /// <summary>
    /// One client from HttpClientProvider serves every instance of this service, so request
    /// timeouts come from that client and surface here as TaskCanceledException.
    /// </summary>
    private static readonly HttpClient HttpClient = HttpClientProvider.GetClient();

    /// <summary>
    /// The password is never logged and the email is logged only masked. On success the server's
    /// LoginResponse is returned almost unchanged. Each failure built here has Success false and
    /// ErrorMessage filled.
    /// </summary>
    public async Task<LoginResponse> LoginAsync(string email, string password)
    {
        LogHelper.Log($"[Auth] Login request started. email={LogSanitizer.MaskEmail(email)}, host={ServerUriManager.RestServerUri}");

        // The request is built outside the try, so the lambda captures it and resends the same
        // object on each failover attempt.
        var request = new LoginRequest
        {
            Email = email,
            Password = password,
            Domain = ClientDomainSettings.CurrentDomain
        };

        try
        {
            using var response = await SendWithFailoverAsync(baseUri => HttpClient.PostAsJsonAsync(
                new Uri(new Uri(baseUri), "/api/auth/login"),
                request));

            // The host logged here is the one current after any switches, which is the host that
            // answered.
            LogHelper.Log($"[Auth] Login HTTP response. email={LogSanitizer.MaskEmail(email)}, status={(int)response.StatusCode} ({response.StatusCode}), host={ServerUriManager.RestServerUri}");

            if (!response.IsSuccessStatusCode)
            {
                // The text comes from the body's "message" or "errorMessage" field, from the raw
                // body if it is not JSON, or from this fallback if the body is blank. It is copied
                // into both fields, so a caller reading either one finds it.
                var errorMessage = await ReadErrorMessageAsync(response, "Ошибка входа. Попробуйте позже.");
                LogHelper.Log($"[Auth] Login failed by HTTP status. email={LogSanitizer.MaskEmail(email)}, message={LogSanitizer.Truncate(errorMessage, 200)}");

                return new LoginResponse
                {
                    Success = false,
                    ErrorMessage = errorMessage,
                    Message = errorMessage
                };
            }

            // This yields null only for a body that is the JSON literal null. An empty or
            // malformed body throws instead and is handled by the general catch below.
            var payload = await response.Content.ReadFromJsonAsync<LoginResponse>();

            if (payload == null)
            {
                LogHelper.Log($"[Auth] Login failed: empty response body. email={LogSanitizer.MaskEmail(email)}");

                return new LoginResponse
                {
                    Success = false,
                    ErrorMessage = "Не удалось получить данные пользователя."
                };
            }

            // When the server fills only Message, it is copied into ErrorMessage so callers can
            // read ErrorMessage alone. An ErrorMessage that is already present is kept.
            if (!string.IsNullOrEmpty(payload.Message) && string.IsNullOrEmpty(payload.ErrorMessage))
                payload.ErrorMessage = payload.Message;

            LogHelper.Log(
                $"[Auth] Login result received. " +
                $"success={payload.Success}, userId={LogSanitizer.ShortId(payload.UserId)}, " +
                $"email={LogSanitizer.MaskEmail(payload.Email)}, message={LogSanitizer.Truncate(string.IsNullOrWhiteSpace(payload.ErrorMessage) ? payload.Message : payload.ErrorMessage)}");

            return payload;
        }
        catch (TaskCanceledException ex)
        {
            // A timeout reaches this point only after SendWithFailoverAsync has stopped retrying
            // and rethrown it.
            LogHelper.Log($"[Auth] Login timeout. email={LogSanitizer.MaskEmail(email)}", ex);

            return new LoginResponse
            {
                Success = false,
                ErrorMessage = "Превышено время ожидания ответа от сервера."
            };
        }
        catch (HttpRequestException ex)
        {
            // An HttpRequestException reaching here means failover gave up. Either the error was
            // not classed as a connection or timeout error, no host switch happened, or the
            // attempts ran out.
            LogHelper.Log($"[Auth] Login connection error. email={LogSanitizer.MaskEmail(email)}", ex);

            return new LoginResponse
            {
                Success = false,
                ErrorMessage = "Ошибка подключения к серверу. Проверьте интернет-соединение."
            };
        }
        catch (Exception ex)
        {
            // This catches everything else, including JSON errors raised while reading the body,
            // and appends the exception's own message to the user text.
            LogHelper.Log($"[Auth] Login unexpected error. email={LogSanitizer.MaskEmail(email)}", ex);

            return new LoginResponse
            {
                Success = false,
                ErrorMessage = "Ошибка при входе: " + ex.Message
            };
        }
    }

    /// <summary>
    /// Unlike login, failures here fill only Message.
    /// </summary>
    public async Task<RegisterResponse> RegisterAsync(string email, string password, string confirmPassword)
    {
        // The VM flag is stored in AppState before the request is sent, so it stays set even if
        // registration fails. After ConfigureAwait(false) the rest of the method may run on a
        // thread-pool thread.
        AppState.VmDetected = await ComputerDataUtils.IsRunningInVirtualMachineAsync().ConfigureAwait(false);

        LogHelper.Log(
            "[Auth] Register request started. " +
            $"email={LogSanitizer.MaskEmail(email)}, vmDetected={AppState.VmDetected}, host={ServerUriManager.RestServerUri}");

        // A blank config value falls back to the REST host that is current at this moment.
        var apiUrl = AppState.Config.GetString("ApiWithUserData", string.Empty);

        if (string.IsNullOrWhiteSpace(apiUrl))
            apiUrl = ServerUriManager.RestServerUri;

        // The check is a case-insensitive substring match. A URL containing either listed host is
        // blanked, and a blank value is sent as null below. Any other URL goes to the server
        // unchanged.
        var apiWithUserData = apiUrl.Contains("api.melvalin.example", StringComparison.OrdinalIgnoreCase) ||
                                apiUrl.Contains("api1.melvalin.example", StringComparison.OrdinalIgnoreCase)
                                ? string.Empty
                                : apiUrl;

        var request = new RegisterRequest
        {
            Email = email,
            Password = password,
            ConfirmPassword = confirmPassword,
            VmDetected = AppState.VmDetected,
            ApiWithUserData = string.IsNullOrWhiteSpace(apiWithUserData) ? null : apiWithUserData,
            Language = TranslationManager.GetCurrentLanguageTag(),
            Domain = ClientDomainSettings.CurrentDomain
        };

        try
        {
            // The same request object is resent unchanged on every failover attempt.
            using var response = await SendWithFailoverAsync(baseUri => HttpClient.PostAsJsonAsync(
                new Uri(new Uri(baseUri), "/api/auth/register"),
                request));

            LogHelper.Log($"[Auth] Register HTTP response. email={LogSanitizer.MaskEmail(email)}, status={(int)response.StatusCode} ({response.StatusCode}), host={ServerUriManager.RestServerUri}");

            if (!response.IsSuccessStatusCode)
            {
                var errorMessage = await ReadErrorMessageAsync(response, "Ошибка регистрации. Попробуйте позже.");
                LogHelper.Log($"[Auth] Register failed by HTTP status. email={LogSanitizer.MaskEmail(email)}, message={LogSanitizer.Truncate(errorMessage, 200)}");

                return new RegisterResponse
                {
                    Success = false,
                    Message = errorMessage
                };
            }

            // A JSON null body becomes a failure response with a fixed message, so this method
            // never returns null.
            var payload = await response.Content.ReadFromJsonAsync<RegisterResponse>() ?? new RegisterResponse
            {
                Success = false,
                Message = "Не удалось получить данные регистрации."
            };

            LogHelper.Log(
                $"[Auth] Register result received. " +
                $"success={payload.Success}, userId={LogSanitizer.ShortId(payload.UserId)}, " +
                $"email={LogSanitizer.MaskEmail(payload.Email)}, message={LogSanitizer.Truncate(payload.Message)}");

            return payload;
        }
        catch (TaskCanceledException ex)
        {
            LogHelper.Log($"[Auth] Register timeout. email={LogSanitizer.MaskEmail(email)}", ex);

            return new RegisterResponse
            {
                Success = false,
                Message = "Превышено время ожидания ответа от сервера."
            };
        }
        catch (HttpRequestException ex)
        {
            LogHelper.Log($"[Auth] Register connection error. email={LogSanitizer.MaskEmail(email)}", ex);

            return new RegisterResponse
            {
                Success = false,
                Message = "Ошибка подключения к серверу. Проверьте интернет-соединение."
            };
        }
        catch (Exception ex)
        {
            LogHelper.Log($"[Auth] Register unexpected error. email={LogSanitizer.MaskEmail(email)}", ex);

            return new RegisterResponse
            {
                Success = false,
                Message = "Ошибка при регистрации: " + ex.Message
            };
        }
    }

    /// <summary>
    /// This follows the login flow, but the result carries only Success and Message. Unexpected
    /// errors get a fixed message without the exception text.
    /// </summary>
    public async Task<PasswordResetResponse> RequestPasswordResetAsync(string email)
    {
        LogHelper.Log($"[Auth] Password reset request started. email={LogSanitizer.MaskEmail(email)}, host={ServerUriManager.RestServerUri}");

        var request = new PasswordResetRequest
        {
            Email = email,
            Domain = ClientDomainSettings.CurrentDomain
        };

        try
        {
            using var response = await SendWithFailoverAsync(baseUri => HttpClient.PostAsJsonAsync(
                new Uri(new Uri(baseUri), "/api/auth/forgot-password"),
                request));

            LogHelper.Log($"[Auth] Password reset HTTP response. email={LogSanitizer.MaskEmail(email)}, status={(int)response.StatusCode} ({response.StatusCode}), host={ServerUriManager.RestServerUri}");

            if (!response.IsSuccessStatusCode)
            {
                var errorMessage = await ReadErrorMessageAsync(response, "Ошибка при запросе восстановления пароля.");
                LogHelper.Log($"[Auth] Password reset failed by HTTP status. email={LogSanitizer.MaskEmail(email)}, message={LogSanitizer.Truncate(errorMessage, 200)}");

                return new PasswordResetResponse
                {
                    Success = false,
                    Message = errorMessage
                };
            }

            var payload = await response.Content.ReadFromJsonAsync<PasswordResetResponse>() ?? new PasswordResetResponse
            {
                Success = false,
                Message = "Не удалось получить ответ сервера."
            };

            LogHelper.Log($"[Auth] Password reset result received. email={LogSanitizer.MaskEmail(email)}, success={payload.Success}, message={LogSanitizer.Truncate(payload.Message)}");

            return payload;
        }
        catch (TaskCanceledException ex)
        {
            LogHelper.Log($"[Auth] Password reset timeout. email={LogSanitizer.MaskEmail(email)}", ex);

            return new PasswordResetResponse
            {
                Success = false,
                Message = "Превышено время ожидания ответа от сервера."
            };
        }
        catch (HttpRequestException ex)
        {
            LogHelper.Log($"[Auth] Password reset connection error. email={LogSanitizer.MaskEmail(email)}", ex);

            return new PasswordResetResponse
            {
                Success = false,
                Message = "Ошибка подключения к серверу. Проверьте интернет-соединение."
            };
        }
        catch (Exception ex)
        {
            LogHelper.Log($"[Auth] Password reset unexpected error. email={LogSanitizer.MaskEmail(email)}", ex);

            return new PasswordResetResponse
            {
                Success = false,
                Message = "Ошибка при запросе восстановления пароля. Попробуйте позже."
            };
        }
    }

    /// <summary>
    /// Makes up to HostsCount attempts, and always at least one, reading the current host before
    /// each. A failure moves on only when it is classed as a connection or timeout error,
    /// SwitchToNextHost returns true and another attempt remains. Otherwise the original exception
    /// is rethrown. A non-success status is not an exception here, so a 500 response is returned at
    /// once without failover. Example: with 3 hosts, where the first two refuse the connection and
    /// the third answers 401, three attempts run and the 401 response is returned.
    /// </summary>
    private static async Task<HttpResponseMessage> SendWithFailoverAsync(Func<string, Task<HttpResponseMessage>> sender)
    {
        var maxAttempts = Math.Max(1, ServerUriManager.HostsCount);
        Exception? lastException = null;

        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            var baseUri = ServerUriManager.RestServerUri;

            try
            {
                LogHelper.Log($"[Auth] HTTP attempt {attempt + 1}/{maxAttempts}. host={baseUri}");

                // The caller owns the returned response and must dispose it.
                return await sender(baseUri).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                lastException = ex;
                LogHelper.Log($"[Auth] HTTP attempt {attempt + 1}/{maxAttempts} failed: {ex.Message}");

                // Because && short-circuits, SwitchToNextHost runs only for connection or timeout
                // errors. It runs before the remaining-attempts check, so on the last attempt the
                // host is still switched even though the exception is then rethrown.
                if (ServerUriManager.IsConnectionOrTimeout(ex) &&
                    ServerUriManager.SwitchToNextHost("Auth API HTTP error", ex) &&
                    attempt + 1 < maxAttempts)
                {
                    continue;
                }

                throw;
            }
            catch (TaskCanceledException ex)
            {
                lastException = ex;
                LogHelper.Log($"[Auth] HTTP attempt {attempt + 1}/{maxAttempts} timed out or was canceled: {ex.Message}");

                // This applies the same rule as the HttpRequestException case, with a different
                // reason text passed to SwitchToNextHost.
                if (ServerUriManager.IsConnectionOrTimeout(ex) &&
                    ServerUriManager.SwitchToNextHost("Auth API timeout", ex) &&
                    attempt + 1 < maxAttempts)
                {
                    continue;
                }

                throw;
            }
        }

        throw lastException ?? new InvalidOperationException("HTTP request failed.");
    }

    /// <summary>
    /// Reads the whole body as a string and picks the user-facing error text from it.
    /// </summary>
    private static async Task<string> ReadErrorMessageAsync(HttpResponseMessage response, string fallback)
    {
        var body = await response.Content.ReadAsStringAsync();

        if (string.IsNullOrWhiteSpace(body))
            return fallback;

        try
        {
            using var document = JsonDocument.Parse(body);

            // "message" is checked before "errorMessage", so a body containing both yields
            // "message". A property whose value is JSON null yields the fallback.
            if (document.RootElement.TryGetProperty("message", out var messageProperty))
                return messageProperty.GetString() ?? fallback;

            if (document.RootElement.TryGetProperty("errorMessage", out var errorMessageProperty))
                return errorMessageProperty.GetString() ?? fallback;
        }
        catch (JsonException)
        {
            // A non-JSON body, such as plain text or an HTML page, is returned verbatim as the
            // message.
            return body;
        }

        // This is reached for valid JSON that has neither property.
        return fallback;
    }
}
