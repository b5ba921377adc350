using System.Net.Http.Json;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Limits the server sets for every client (history sizes, throttling, input lengths). Until
/// LoadAsync succeeds the fallback values apply.
/// </summary>
internal sealed class GlobalServerConfig
{
    public static GlobalServerConfig Instance { get; } = new();

    public ServerConfig Config { get; private set; } = ServerConfig.CreateFallback();

    public async Task LoadAsync(string userId)
    {
        try
        {
            var url = $"{Const.REST_SERVER_URI}/api/server-config?userId={Uri.EscapeDataString(userId)}&domain={ClientDomainSettings.CurrentDomain}";
            using var response = await HttpRetryHelper.RunWithRetryAsync(() => HttpClientProvider.GetClient().GetAsync(url)).ConfigureAwait(false);
            Config = await response.Content.ReadFromJsonAsync<ServerConfig>().ConfigureAwait(false) ?? ServerConfig.CreateFallback();
        }
        catch (Exception ex)
        {
            LogHelper.Log("Не удалось загрузить настройки сервера: " + ex.Message, ex);
        }
    }

    public int GetEffectiveHistorySize(SttModel sttModel)
        => IsMultiLang(sttModel) ? Config.MultiLangHistorySize : Config.HistorySize;

    public int GetScreenShotHistorySize(SttModel sttModel)
        => IsMultiLang(sttModel) ? Config.MultiLangScreenShotHistorySize : Config.ScreenShotHistorySize;

    public int GetEffectiveQuestionInputMaxLength() => Config.QuestionInputMaxLength;

    public int GetShotTemplateMaxLength() => Config.MaxTemplateLength;

    private static bool IsMultiLang(SttModel sttModel) => sttModel != SttModel.RU;
}
