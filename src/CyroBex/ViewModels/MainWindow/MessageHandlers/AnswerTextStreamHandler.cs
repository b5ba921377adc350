/*
 * Builds one AI chat message from a stream of TEXT chunks and closes it on STREAM_END, using the
 * shared AnswerState to track which chat message is being filled.
 */
using System;
using System.Threading.Tasks;
using CyroBex.Interfaces;
using CyroBex.Models;
using CyroBex.Services;
using CyroBex.Utils;

namespace CyroBex.ViewModels.MainWindow.MessageHandlers;

/// <summary>
/// Обработчик потоковых сообщений TEXT и STREAM_END: накапливает и завершает ответ ИИ.
/// </summary>
public class AnswerTextStreamHandler : IStreamMessageHandler
{
    private readonly IChatService _chat;
    private readonly AnswerState _state;

    public AnswerTextStreamHandler(IChatService chat, AnswerState state)
    {
        _chat = chat;
        _state = state;
    }

    public string Type => "TEXT|STREAM_END";

    public async Task HandleAsync(string type, string payload)
    {
        // End of stream finalizes the current answer, if any, and clears both indexes so the next
        // TEXT starts a new message. It then refreshes the balance and logs any failure instead of
        // throwing.
        if (type == "STREAM_END")
        {
            if (_state.CurrentAnswerIndex >= 0)
            {
                _chat?.FinalizePartial(_state.CurrentAnswerIndex);
                _state.CurrentAnswerIndex = -1;
            }
            _state.RequestSentMessageIndex = -1;

            try
            {
                await BalanceManager.RefreshAsync();
            }
            catch (Exception ex)
            {
                Logger.Error($"Ошибка обновления баланса после получения ответа: {ex.Message}", ex);
            }
        }
        else
        {
            var textPayload = payload ?? string.Empty;
            // The first chunk replaces the "request sent" notice with a new AI message and records
            // its index. Later chunks go to UpdatePartial for that same message.
            if (_state.CurrentAnswerIndex < 0)
            {
                if (_state.RequestSentMessageIndex >= 0)
                {
                    _chat?.DeleteMessage(_state.RequestSentMessageIndex);
                    _state.RequestSentMessageIndex = -1;
                }
                _state.CurrentAnswerIndex = _chat?.AddMessage(textPayload, ChatRole.AI) ?? -1;
            }
            else
            {
                _chat?.UpdatePartial(_state.CurrentAnswerIndex, textPayload);
            }
        }
    }
}
