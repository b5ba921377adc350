/*
 * On a server notice, reloads the configuration through ConfigManager and then confirms in chat. A
 * refresh that throws skips the confirmation and faults the returned task, since nothing here
 * catches it.
 */
using System.Threading.Tasks;
using CyroBex.Interfaces;
using CyroBex.Models;
using CyroBex.Services;
using CyroBex.Utils;

namespace CyroBex.ViewModels.MainWindow.MessageHandlers;

/// <summary>
/// Обработчик сообщения REFRESH_CONFIG: перезагружает конфигурацию.
/// </summary>
public class RefreshConfigMessageHandler : IStreamMessageHandler
{
    private readonly IChatService _chat;

    public RefreshConfigMessageHandler(IChatService chat)
    {
        _chat = chat;
    }

    public string Type => "REFRESH_CONFIG";

    public async Task HandleAsync(string type, string payload)
    {
        Logger.Info("WebSocket: получено уведомление [REFRESH_CONFIG] от сервера (сервер -> клиент), запрашиваем актуальную конфигурацию по HTTP GET /api/user-config");
        await ConfigManager.RefreshAsync();
        _chat?.AddMessage("Конфигурация на сервере обновлена, клиент перечитал её заново", ChatRole.System);
    }
}
