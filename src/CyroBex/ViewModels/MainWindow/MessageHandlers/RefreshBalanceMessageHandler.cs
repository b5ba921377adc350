/*
 * On a server notice, fetches the balance again and reports it in chat. If the refresh throws, it
 * logs the error and posts the error message instead.
 */
using System;
using System.Threading.Tasks;
using CyroBex.Interfaces;
using CyroBex.Models;
using CyroBex.Services;
using CyroBex.Utils;

namespace CyroBex.ViewModels.MainWindow.MessageHandlers;

/// <summary>
/// Обработчик сообщения REFRESH_BALANCE: обновляет баланс из сервера.
/// </summary>
public class RefreshBalanceMessageHandler : IStreamMessageHandler
{
    private readonly IChatService _chat;

    public RefreshBalanceMessageHandler(IChatService chat)
    {
        _chat = chat;
    }

    public string Type => "REFRESH_BALANCE";

    public async Task HandleAsync(string type, string payload)
    {
        Logger.Info("WebSocket: получено уведомление [REFRESH_BALANCE] от сервера, обновляем баланс");
        try
        {
            var balance = await BalanceManager.RefreshAsync();
            // VoiceBalance is treated as seconds and split into hours and minutes, dropping the
            // leftover seconds. For example, 7384 gives 2 hours and 3 minutes, shown as 02:03. A
            // null balance shows 00:00 and zero shots.
            var hours = (balance?.VoiceBalance ?? 0) / 3600;
            var minutes = (balance?.VoiceBalance ?? 0) % 3600 / 60;
            var hhmm = $"{hours:D2}:{minutes:D2}";
            _chat?.AddMessage($"Баланс обновлен: {hhmm}, снимков: {balance?.Shots ?? 0}", ChatRole.System);
        }
        catch (Exception ex)
        {
            Logger.Error("Ошибка обновления баланса: " + ex.Message, ex);
            _chat?.AddMessage("Ошибка обновления баланса: " + ex.Message, ChatRole.System);
        }
    }
}
