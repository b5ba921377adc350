/*
 * Reacts to a zero-balance notice in three steps: it posts an error line, calls the optional
 * callback, and then stops the owning processor, which unhooks its events and closes the socket
 * that delivered this message.
 */
using System;
using System.Threading.Tasks;
using CyroBex.Interfaces;

namespace CyroBex.ViewModels.MainWindow.MessageHandlers;

/// <summary>
/// Обработчик сообщения BALANCE_ZERO: показывает ошибку, вызывает колбэк и останавливает обработчик.
/// </summary>
public class BalanceZeroMessageHandler : IStreamMessageHandler
{
    private readonly IChatService _chat;
    private readonly AnswerStreamProcessor _processor;
    private readonly Action? _onBalanceZero;

    public BalanceZeroMessageHandler(IChatService chat, AnswerStreamProcessor processor, Action? onBalanceZero = null)
    {
        _chat = chat;
        _processor = processor;
        _onBalanceZero = onBalanceZero;
    }

    public string Type => "BALANCE_ZERO";

    public async Task HandleAsync(string type, string payload)
    {
        _chat?.AddErrorMessage("Баланс равен 0");
        _onBalanceZero?.Invoke();
        // There is no await before this point, so the blocking Stop runs inside the receive
        // callback's call.
        _processor.Stop();
    }
}
