/*
 * Owns one answer WebSocket connection. Start creates the client, hooks its connect, disconnect
 * and message events, and opens it; Stop unhooks them, waits for the close and disposes the
 * client. Each incoming text is split into a bracketed type tag and a payload, then dispatched
 * through a dictionary to a handler. TEXT and STREAM_END share one handler and an AnswerState that
 * links the "request sent" notice to the streamed reply. The send methods wrap recent chat history
 * in a JSON request whose value field is itself a JSON string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CyroBex.Interfaces;
using CyroBex.Models;
using CyroBex.Services;
using CyroBex.Utils;
using CyroBex.ViewModels.MainWindow.MessageHandlers;
using CyroBex.WebSocket;

namespace CyroBex.ViewModels.MainWindow;

/// <summary>
/// Отвечает за обработку потока сообщений AnswerWebSocket:
/// подключение, разбор типов сообщений и вызов соответствующих обработчиков.
/// </summary>
public class AnswerStreamProcessor : IDisposable
{
    private readonly string _userId;
    private readonly string _serverUri;
    private AnswerWebSocketClient? _client;
    private IChatService? _chat;
    private Action? _onConnectedHandler;
    private Action? _onDisconnectedHandler;
    private Action? _onBalanceZero;

    /// <summary>
    /// Makes the ready notice appear only on the first connect, not on each reconnect.
    /// </summary>
    private bool _readyMessageShown;
    /// <summary>
    /// The same instance is passed to every rebuilt text handler, so re-registering handlers keeps
    /// the indexes of an answer in progress.
    /// </summary>
    private readonly AnswerState _answerState = new();

    private readonly Dictionary<string, IStreamMessageHandler> _messageHandlers = new();

    public AnswerStreamProcessor(string userId, string serverUri)
    {
        _userId = userId;
        _serverUri = serverUri;
    }

    public void SetChat(IChatService chat)
    {
        _chat = chat;
        RegisterHandlers();
    }

    public void SetOnBalanceZero(Action? onBalanceZero)
    {
        _onBalanceZero = onBalanceZero;
        RegisterHandlers();
    }

    public void Start()
    {
        _client = new AnswerWebSocketClient(_userId, _serverUri);
        _onConnectedHandler = () =>
        {
            Logger.Info("AnswerWebSocket подключен");
            if (!_readyMessageShown && _chat != null)
            {
                _chat.AddMessage("ИИ готов к работе!", ChatRole.System);
                _readyMessageShown = true;
            }
        };
        _onDisconnectedHandler = () =>
        {
            Logger.Warning("AnswerWebSocket отключен");
            _chat?.AddMessage("AnswerWebSocket отключен, переподключение...", ChatRole.System);
        };
        _client.OnConnected += _onConnectedHandler;
        _client.OnDisconnected += _onDisconnectedHandler;
        _client.MessageReceived += OnMessageReceived;
        _client.Start();
    }

    public void Stop()
    {
        // Returns early if Start never ran or Stop already ran, so Dispose after Stop does
        // nothing.
        if (_client == null)
            return;

        if (_onConnectedHandler != null)
        {
            _client.OnConnected -= _onConnectedHandler;
            _onConnectedHandler = null;
        }

        if (_onDisconnectedHandler != null)
        {
            _client.OnDisconnected -= _onDisconnectedHandler;
            _onDisconnectedHandler = null;
        }

        _client.MessageReceived -= OnMessageReceived;

        try
        {
            // Blocks until the socket closes. The client's close goes on off the calling thread, so
            // the UI thread (the window's Cleanup) can wait here.
            _client.StopAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Logger.Warning($"Ошибка при остановке AnswerWebSocket клиента: {ex.Message}");
        }

        _client.Dispose();
        _client = null;
    }

    private void OnMessageReceived(string message)
    {
        if (_chat == null)
            return;

        ParseMessage(message, out var type, out var payload);

        // An untagged message, or one with an empty tag, is treated as streamed text.
        if (string.IsNullOrEmpty(type))
        {
            type = "TEXT";
        }

        if (_messageHandlers.TryGetValue(type, out var handler))
        {
            // The handler's task is not awaited, so this receive callback returns at once and
            // handler exceptions are not observed here.
            _ = handler.HandleAsync(type, payload);
        }
        else
        {
            Logger.Error($"Неизвестный тип сообщения '{type}', исходное: '{message}'");
        }
    }

    private async Task RefreshConfigAsync()
    {
        try
        {
            Logger.Info("Обновление конфигурации по запросу сервера");
            await ConfigManager.RefreshAsync();

            _chat?.AddMessage("Конфигурация обновлена", ChatRole.System);
        }
        catch (Exception ex)
        {
            Logger.Error("Ошибка обновления конфигурации: " + ex.Message, ex);
            _chat?.AddMessage("Ошибка обновления конфигурации: " + ex.Message, ChatRole.System);
        }
    }

    /// <summary>
    /// Rebuilds all handlers, replacing the earlier ones, because each captures _chat and
    /// _onBalanceZero when it is constructed. Handlers built through SetOnBalanceZero before
    /// SetChat hold a null chat, which their null-conditional calls allow.
    /// </summary>
    private void RegisterHandlers()
    {
        _messageHandlers["REFRESH_CONFIG"] = new RefreshConfigMessageHandler(_chat!);

        _messageHandlers["REFRESH_BALANCE"] = new RefreshBalanceMessageHandler(_chat!);

        _messageHandlers["BALANCE_ZERO"] = new BalanceZeroMessageHandler(_chat!, this, _onBalanceZero);

        _messageHandlers["ERROR"] = new ErrorMessageHandler(_chat!);

        var textStreamHandler = new AnswerTextStreamHandler(_chat!, _answerState);
        _messageHandlers["TEXT"] = textStreamHandler;
        _messageHandlers["STREAM_END"] = textStreamHandler;
    }

    private static void ParseMessage(string message, out string type, out string payload)
    {
        type = string.Empty;
        payload = message ?? string.Empty;

        if (string.IsNullOrEmpty(message))
            return;

        // Reads a leading [TYPE] tag. For "[TEXT] Hello", closingIndex is 5, the type is "TEXT",
        // and one space is skipped, so the payload is "Hello". For "[]x", closingIndex is 1, which
        // fails the > 1 test, so the type stays empty and the whole string remains the payload.
        if (message.Length >= 2 && message[0] == '[')
        {
            var closingIndex = message.IndexOf(']');
            if (closingIndex > 1)
            {
                type = message.Substring(1, closingIndex - 1).Trim();
                var payloadStart = closingIndex + 1;
                if (payloadStart < message.Length && message[payloadStart] == ' ')
                    payloadStart++;
                payload = payloadStart < message.Length
                    ? message.Substring(payloadStart)
                    : string.Empty;
            }
        }
    }

    public bool IsConnected => _client?.IsConnected ?? false;

    public async Task SendGetAnswerAsync(IReadOnlyList<ChatMessage> history)
    {
        if (_client == null || !_client.IsConnected)
        {
            _chat?.AddMessage("AnswerWebSocket не подключен, попробуйте позже", ChatRole.System);
            return;
        }

        // Takes the ten newest messages that are neither deleted nor system, then sorts them
        // oldest first; if fewer than ten qualify, all of them are sent.
        var recentMessages = history
            .Where(m => !m.IsDeleted && m.Role != ChatRole.System)
            .OrderByDescending(m => m.Timestamp)
            .Take(10)
            .OrderBy(m => m.Timestamp)
            .Select(m => new ChatMessageHistoryItem { Text = m.Text, Role = m.Role })
            .ToList();

        var requestData = new GetAnswerRequest { History = recentMessages };
        // The inner request is serialized separately, so value travels as a JSON string rather
        // than as a nested object.
        var requestJson = JsonSerializer.Serialize(new { type = "GET_ANSWER", value = JsonSerializer.Serialize(requestData) });

        await _client.SendMessageAsync(requestJson);

        // Stores the notice's index so the text handler can delete it when the first answer chunk
        // arrives; the index is -1 without a chat.
        var sentIndex = _chat?.AddMessage("Запрос на получение ответа отправлен", ChatRole.System) ?? -1;
        _answerState.RequestSentMessageIndex = sentIndex;
    }

    public async Task SendGetAnswerByScreenshotAsync(IReadOnlyList<ChatMessage> history, byte[] imageBytes)
    {
        if (_client == null || !_client.IsConnected)
        {
            _chat?.AddMessage("AnswerWebSocket не подключен, попробуйте позже", ChatRole.System);
            return;
        }

        var recentMessages = history
            .Where(m => !m.IsDeleted && m.Role != ChatRole.System)
            .OrderByDescending(m => m.Timestamp)
            .Take(10)
            .OrderBy(m => m.Timestamp)
            .Select(m => new ChatMessageHistoryItem { Text = m.Text, Role = m.Role })
            .ToList();

        // Prefixes the base64 image bytes with a PNG data URL header.
        var imageBase64 = "data:image/png;base64," + Convert.ToBase64String(imageBytes);

        var requestData = new GetAnswerByScreenshotRequest
        {
            History = recentMessages,
            ImageBase64 = imageBase64
        };
        var requestJson = JsonSerializer.Serialize(new
        {
            type = "GET_ANSWER_BY_SCREENSHOT",
            value = JsonSerializer.Serialize(requestData)
        });

        await _client.SendMessageAsync(requestJson);

        _chat?.AddMessage("Запрос с снимком экрана отправлен", ChatRole.System);
    }
    
    /// <summary>
    /// Only delegates to Stop.
    /// </summary>
    public void Dispose()
    {
        Stop();
    }
}
