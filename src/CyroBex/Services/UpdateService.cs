/*
 * Asks the server which versions are available for the current one and returns null for every
 * outcome that should show no notice: a non-success status, an empty or negative answer, a
 * timeout, a network error or any other exception. When an ignored version is given, only versions
 * strictly newer than it are kept, using numeric part-by-part comparison. No token is sent, and
 * both the client and each call are limited to five seconds.
 */
using System.Net.Http.Json;
using CyroBex.Models;
using CyroBex.Utils;

namespace CyroBex.Services;

public class UpdateService
{
    private readonly HttpClient _httpClient;

    public UpdateService()
    {
        Logger.Debug("Инициализация UpdateService");
        _httpClient = new HttpClient();
        _httpClient.BaseAddress = new Uri("https://api.velbedex.example");
        _httpClient.Timeout = TimeSpan.FromSeconds(5); // Таймаут 5 секунд
        Logger.Debug("BaseAddress установлен: https://api.velbedex.example");
    }

    /// <summary>
    /// Проверяет наличие обновлений.
    /// </summary>
    /// <param name="currentVersion">Текущая версия клиента</param>
    /// <param name="lastIgnoredVersion">Последняя версия, уведомление о которой пользователь проигнорировал. Если задано, в ответ попадают только версии новее неё</param>
    /// <returns>Информация об обновлениях или null, если обновлений нет</returns>
    public async Task<UpdateInfo?> CheckForUpdatesAsync(string currentVersion, string? lastIgnoredVersion = null)
    {
        try
        {
            Logger.Debug($"Проверка обновлений. Текущая версия: {currentVersion}, Последняя проигнорированная: {lastIgnoredVersion ?? "нет"}");
            
            var uri = $"/api/updates/{Uri.EscapeDataString(currentVersion)}";
            // Built only for the log line; the request itself uses the relative path against the
            // base address.
            var fullUrl = $"https://api.velbedex.example{uri}";
            Logger.Debug($"Отправка HTTP GET запроса: {fullUrl}");
            Logger.Debug($"BaseAddress HttpClient: {_httpClient.BaseAddress}");
            Logger.Debug($"Timeout HttpClient: {_httpClient.Timeout}");
            
            // This per-call token also limits the JSON read below, which the client timeout does
            // not cover.
            using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5)))
            {
                Logger.Debug($"Вызов _httpClient.GetAsync...");
                var response = await _httpClient.GetAsync(uri, cts.Token);
                Logger.Debug($"_httpClient.GetAsync завершен");
                
                Logger.Debug($"Получен ответ от сервера: StatusCode={response.StatusCode}, IsSuccessStatusCode={response.IsSuccessStatusCode}");
                
                // The error body is read only for logging, and a bad status returns null rather
                // than throwing.
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    Logger.Warning($"Неуспешный статус ответа при проверке обновлений: {response.StatusCode}, Content: {errorContent}");
                    return null;
                }

                var updateInfo = await response.Content.ReadFromJsonAsync<UpdateInfo>(cts.Token);
                Logger.Debug($"Десериализация ответа завершена, updateInfo={updateInfo != null}");
                
                // Any one of these conditions means there is nothing to offer.
                if (updateInfo == null || !updateInfo.NewVersionAvailable || updateInfo.AvailableVersions == null || updateInfo.AvailableVersions.Count == 0)
                {
                    Logger.Debug("Обновлений не найдено");
                    return null;
                }
                
                // Фильтруем версии, оставляя только те, что новее проигнорированной.
                if (!string.IsNullOrEmpty(lastIgnoredVersion))
                {
                    var allCount = updateInfo.AvailableVersions.Count;
                    var filtered = updateInfo.AvailableVersions
                        .Where(v => v.VersionId != null && CompareVersions(v.VersionId, lastIgnoredVersion) > 0)
                        .ToList();
                    
                    if (filtered.Count == 0)
                    {
                        Logger.Debug($"Все доступные версии не больше проигнорированной {lastIgnoredVersion}, уведомление не показываем");
                        return null;
                    }
                    
                    // Replaces the list on the deserialized object, which is then returned.
                    updateInfo.AvailableVersions = filtered;
                    Logger.Debug($"Отфильтровано версий: оставлено {filtered.Count} из {allCount} (новее проигнорированной {lastIgnoredVersion})");
                }
                
                Logger.Info($"Найдены обновления: {updateInfo.AvailableVersions.Count} версий");
                return updateInfo;
            }
        }
        catch (TaskCanceledException timeoutEx)
        {
            Logger.Warning($"Таймаут при проверке обновлений: {timeoutEx.Message}");
            Logger.Warning($"StackTrace: {timeoutEx.StackTrace}");
            return null;
        }
        catch (HttpRequestException httpEx)
        {
            Logger.Error($"HTTP ошибка при проверке обновлений: {httpEx.Message}", httpEx);
            Logger.Error($"InnerException: {httpEx.InnerException?.Message}");
            return null;
        }
        catch (Exception ex)
        {
            Logger.Error($"Ошибка при проверке обновлений: {ex.GetType().Name}: {ex.Message}", ex);
            Logger.Error($"StackTrace: {ex.StackTrace}");
            return null;
        }
    }
    
    /// <summary>
    /// Сравнивает две версии в формате "1.0.0.0"
    /// </summary>
    private static int CompareVersions(string v1, string v2)
    {
        var parts1 = v1.Split('.');
        var parts2 = v2.Split('.');
        
        var maxLength = Math.Max(parts1.Length, parts2.Length);
        
        for (int i = 0; i < maxLength; i++)
        {
            var part1 = i < parts1.Length ? int.Parse(parts1[i]) : 0;
            var part2 = i < parts2.Length ? int.Parse(parts2[i]) : 0;
            
            if (part1 != part2)
            {
                // Returns the sign of the first part that differs.
                return part1.CompareTo(part2);
            }
        }
        
        return 0;
    }
}
