/*
 * Logs a server error notice as a warning and posts its payload unchanged as a system chat line.
 * It does no asynchronous work and returns a completed task.
 */
using System.Threading.Tasks;
using CyroBex.Interfaces;
using CyroBex.Models;
using CyroBex.Utils;

namespace CyroBex.ViewModels.MainWindow.MessageHandlers;

/// <summary>
/// Обработчик сообщения ERROR: выводит сообщение об ошибке в чат.
/// </summary>
public class ErrorMessageHandler : IStreamMessageHandler
{
    private readonly IChatService _chat;

    public ErrorMessageHandler(IChatService chat)
    {
        _chat = chat;
    }

    public string Type => "ERROR";

    public Task HandleAsync(string type, string payload)
    {
        Logger.Warning($"Получено сообщение об ошибке: {payload}");
        _chat?.AddMessage(payload, ChatRole.System);
        return Task.CompletedTask;
    }
}
