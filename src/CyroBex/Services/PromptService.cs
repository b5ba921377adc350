/*
 * Wraps the server's prompt endpoints in one method per HTTP call: list summaries, list full
 * prompts, create, update and delete. Each method reads the token from ITokenStorage at call time,
 * attaches it as a cookie named JWT only when it is non-blank, sends the request and turns any
 * non-success status into an exception. JSON responses are deserialized into model types. Every
 * error is logged and then rethrown unchanged, so callers still receive the original exception
 * type and stack trace.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using CyroBex.Models;

namespace CyroBex.Services;

/// <summary>
/// Работа со списком промптов пользователя на сервере.
/// </summary>
public class PromptService
{
    /// <summary>
    /// Created per service instance and shared by all its methods; the relative request paths below
    /// resolve against its base address.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Read on every request rather than once, so a token saved or cleared elsewhere takes effect
    /// on the next call without rebuilding the service.
    /// </summary>
    private readonly ITokenStorage _tokenStorage;

    public PromptService(ITokenStorage tokenStorage)
    {
        Utils.Logger.Debug("Инициализация PromptService");
        _tokenStorage = tokenStorage;
        _httpClient = new HttpClient();
        _httpClient.BaseAddress = new Uri("https://api.velbedex.example");
        Utils.Logger.Debug("BaseAddress установлен: https://api.velbedex.example");
    }

    /// <summary>
    /// Получает список промптов (id, title) с сервера.
    /// </summary>
    public async Task<List<PromptSummary>> GetPromptSummariesAsync()
    {
        try
        {
            var tokenInfo = _tokenStorage.LoadToken();
            var request = new HttpRequestMessage(HttpMethod.Get, "/api/prompts/list");
            // A null or whitespace token sends the request with no cookie at all; the status code
            // the server returns then decides the outcome.
            if (tokenInfo != null && !string.IsNullOrWhiteSpace(tokenInfo.Token))
            {
                // Only the token length is logged, never its value.
                Utils.Logger.Debug($"PromptService: добавляем Cookie JWT, длина токена={tokenInfo.Token.Length}");
                // The cookie is added to this request message, not to the client's default
                // headers, so concurrent calls cannot share or overwrite each other's header.
                request.Headers.Add("Cookie", $"JWT={tokenInfo.Token}");
            }
            else
            {
                Utils.Logger.Warning("PromptService: токен отсутствует или пустой, Cookie JWT не будет добавлен");
            }

            var response = await _httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                Utils.Logger.Warning($"Неуспешный статус ответа: {response.StatusCode}");
                // The catch below also logs this exception as an error, so a bad status appears in
                // the log twice: once as a warning and once as an error.
                throw new Exception($"Ошибка загрузки промптов: {response.StatusCode}");
            }

            // A body of literal JSON null yields an empty list instead of null. A body that is not
            // valid JSON throws, and that exception is logged and rethrown.
            return await response.Content.ReadFromJsonAsync<List<PromptSummary>>() ?? new();
        }
        catch (Exception ex)
        {
            Utils.Logger.Error("Ошибка загрузки промптов", ex);
            // A bare throw keeps the original stack trace.
            throw;
        }
    }

    public async Task<List<Prompt>> GetPromptsAsync()
    {
        try
        {
            var tokenInfo = _tokenStorage.LoadToken();
            // Logs the user id and expiry but not the token; a null result is logged as "null".
            Utils.Logger.Debug("PromptService.GetPromptsAsync: LoadToken() -> " + (tokenInfo == null
                ? "null"
                : $"userId={tokenInfo.UserId}, expiresAt={tokenInfo.ExpiresAt}"));

            var request = new HttpRequestMessage(HttpMethod.Get, "/api/prompts");
            // Unlike the summary call, a missing token is not logged here.
            if (tokenInfo != null && !string.IsNullOrWhiteSpace(tokenInfo.Token))
            {
                request.Headers.Add("Cookie", $"JWT={tokenInfo.Token}");
            }

            var response = await _httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Ошибка загрузки промптов: {response.StatusCode}");
            }

            return await response.Content.ReadFromJsonAsync<List<Prompt>>() ?? new();
        }
        catch (Exception ex)
        {
            Utils.Logger.Error("PromptService.GetPromptsAsync: ошибка", ex);
            throw;
        }
    }

    /// <summary>
    /// Returns the prompt object exactly as the server sends it back, not one built from the
    /// arguments.
    /// </summary>
    public async Task<Prompt> CreatePromptAsync(string title, string content)
    {
        try
        {
            var tokenInfo = _tokenStorage.LoadToken();
            var request = new HttpRequestMessage(HttpMethod.Post, "/api/prompts");
            if (tokenInfo != null && !string.IsNullOrWhiteSpace(tokenInfo.Token))
            {
                request.Headers.Add("Cookie", $"JWT={tokenInfo.Token}");
            }

            // The anonymous object serializes to a JSON body with "title" and "content" fields.
            request.Content = JsonContent.Create(new { title, content });
            var response = await _httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Ошибка создания промпта: {response.StatusCode}");
            }

            var prompt = await response.Content.ReadFromJsonAsync<Prompt>();
            // Here a null body counts as an error, whereas the list methods fall back to an empty
            // list.
            if (prompt == null)
            {
                throw new Exception("Сервер вернул пустой промпт при создании");
            }
            return prompt;
        }
        catch (Exception ex)
        {
            Utils.Logger.Error("PromptService.CreatePromptAsync: ошибка", ex);
            throw;
        }
    }

    /// <summary>
    /// The id is formatted into the path, so 42 becomes /api/prompts/42.
    /// </summary>
    public async Task<Prompt> UpdatePromptAsync(long id, string title, string content)
    {
        try
        {
            var tokenInfo = _tokenStorage.LoadToken();
            var request = new HttpRequestMessage(HttpMethod.Put, $"/api/prompts/{id}");
            if (tokenInfo != null && !string.IsNullOrWhiteSpace(tokenInfo.Token))
            {
                request.Headers.Add("Cookie", $"JWT={tokenInfo.Token}");
            }

            request.Content = JsonContent.Create(new { title, content });
            var response = await _httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Ошибка обновления промпта: {response.StatusCode}");
            }

            var prompt = await response.Content.ReadFromJsonAsync<Prompt>();
            if (prompt == null)
            {
                throw new Exception("Сервер вернул пустой промпт при обновлении");
            }
            return prompt;
        }
        catch (Exception ex)
        {
            Utils.Logger.Error("PromptService.UpdatePromptAsync: ошибка", ex);
            throw;
        }
    }

    /// <summary>
    /// Success is judged by status code alone, and any response body is ignored.
    /// </summary>
    public async Task DeletePromptAsync(long id)
    {
        try
        {
            var tokenInfo = _tokenStorage.LoadToken();
            var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/prompts/{id}");
            if (tokenInfo != null && !string.IsNullOrWhiteSpace(tokenInfo.Token))
            {
                request.Headers.Add("Cookie", $"JWT={tokenInfo.Token}");
            }

            var response = await _httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Ошибка удаления промпта: {response.StatusCode}");
            }
        }
        catch (Exception ex)
        {
            Utils.Logger.Error("PromptService.DeletePromptAsync: ошибка", ex);
            throw;
        }
    }
}
