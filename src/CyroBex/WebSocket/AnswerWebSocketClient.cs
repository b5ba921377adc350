/*
 * Keeps a long-lived WebSocket to an answer server and raises MessageReceived for each complete
 * text message. Start launches ConnectionLoop on a background task. The loop connects, checks once
 * per second that the socket is still open, and reconnects after a drop or failure. Each
 * successful ConnectAsync starts its own ReceiveLoop, linked to the reconnect token. StopAsync
 * clears the reconnect flag and cancels that token, which stops both loops, and then closes the
 * socket.
 */
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using CyroBex.Services;
using CyroBex.Utils;

namespace CyroBex.WebSocket
{
    public class AnswerWebSocketClient : IDisposable
    {
        private ClientWebSocket _webSocket;
        private CancellationTokenSource? _receiveCts;
        private CancellationTokenSource? _reconnectCts;
        private readonly string _userId;
        private readonly string _serverUri;
        /// <summary>
        /// Cleared only by StopAsync. ConnectionLoop checks it together with the token, so a
        /// stopped client does not reconnect.
        /// </summary>
        private bool _shouldReconnect = true;
        /// <summary>
        /// Counts consecutive failures and is reset after a successful connect. Attempts 1 through
        /// 20 wait 100 ms; attempt 21 and later wait 1000 ms.
        /// </summary>
        private int _reconnectAttempts = 0;
        private const int MaxReconnectAttemptsBeforeDelay = 20; // Максимум попыток без задержки
        private const int ReconnectDelayMs = 100; // Задержка 100мс
        private const int ExtendedReconnectDelayMs = 1000; // Задержка 1 секунда после превышения лимита

        public event Action<string>? MessageReceived;
        public event Action? OnConnected;
        public event Action? OnDisconnected;

        public bool IsConnected => _webSocket is { State: WebSocketState.Open };

        public AnswerWebSocketClient(string userId, string serverUri)
        {
            _userId = userId;
            _serverUri = serverUri;
        }

        /// <summary>
        /// Each call creates a fresh token source and loop. The loop task is not awaited, so
        /// connection problems appear in the logs and events rather than as exceptions here.
        /// </summary>
        public void Start()
        {
            _shouldReconnect = true;
            _reconnectCts = new CancellationTokenSource();
            _ = Task.Run(() => ConnectionLoop(_reconnectCts.Token));
        }

        /// <summary>
        /// Blocks the calling thread until StopAsync finishes, and logs any error instead of
        /// throwing it. Dispose relies on this method.
        /// </summary>
        public void Stop()
        {
            try
            {
                // Блокирующая версия для обратной совместимости
                StopAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Logger.Warning("Ошибка при остановке AnswerWebSocket: " + ex.Message);
            }
        }

        /// <summary>
        /// The flag and the cancellation stop ConnectionLoop from reconnecting before CloseAsync
        /// tears down the socket. CancellationToken.None lets the close handshake run even though
        /// the reconnect token is already cancelled.
        /// </summary>
        public async Task StopAsync()
        {
            _shouldReconnect = false;
            _reconnectCts?.Cancel();
            await CloseAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Cancellation during any Task.Delay throws OperationCanceledException, which ends the
        /// loop. Other exceptions count as a failed attempt and use the same delay rule as a false
        /// connect.
        /// </summary>
        private async Task ConnectionLoop(CancellationToken cancellationToken)
        {
            while (_shouldReconnect && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var connected = await ConnectAsync(cancellationToken);
                    if (connected)
                    {
                        _reconnectAttempts = 0; // Сбросить счетчик при успешном подключении
                        OnConnected?.Invoke();
                        
                        // Ждать отключения
                        while (_webSocket?.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
                        {
                            // ExtendedReconnectDelayMs doubles as the polling interval, so a
                            // reconnect can start up to about a second after a drop.
                            await Task.Delay(ExtendedReconnectDelayMs, cancellationToken);
                        }
                        
                        // ReceiveLoop also raises OnDisconnected when it sees a close frame or an
                        // error, so a single drop can reach subscribers from both places.
                        if (_webSocket?.State != WebSocketState.Open)
                        {
                            OnDisconnected?.Invoke();
                        }
                    }
                    else
                    {
                        _reconnectAttempts++;
                        // После MaxReconnectAttemptsBeforeDelay попыток переходим на задержку 1 секунда
                        var delay = _reconnectAttempts > MaxReconnectAttemptsBeforeDelay
                            ? ExtendedReconnectDelayMs
                            : ReconnectDelayMs;
                        Logger.Warning($"Ошибка подключения AnswerWebSocket, попытка {_reconnectAttempts}, повтор через {delay}мс");
                        await Task.Delay(delay, cancellationToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    Logger.Debug($"ConnectionLoop завершен по запросу");
                    break;
                }
                catch (Exception ex)
                {
                    Logger.Error($"Ошибка в ConnectionLoop: {ex.Message}", ex);
                    _reconnectAttempts++;
                    var delay = _reconnectAttempts > MaxReconnectAttemptsBeforeDelay
                        ? ExtendedReconnectDelayMs
                        : ReconnectDelayMs;
                    await Task.Delay(delay, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Closes any previous socket first, so a reconnect does not keep the old one. It then
        /// connects to the server URI with "?userId=" and the id appended; user id u1 gives
        /// "...?userId=u1". Any failure is logged and returned as false for ConnectionLoop to
        /// count.
        /// </summary>
        private async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // Закрываем старое соединение
                await CloseAsync(cancellationToken);

                _webSocket = new ClientWebSocket();
                var uri = _serverUri + "?userId=" + _userId;
                Logger.Debug($"Подключение к URI: {uri}");
                await _webSocket.ConnectAsync(new Uri(uri), cancellationToken);

                // Linked to the loop's token, so cancelling the reconnect token also stops this
                // receive loop. CloseAsync cancels it directly.
                _receiveCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                
                // Начинаем прием сообщений в отдельном потоке
                _ = Task.Run(() => ReceiveLoop(_receiveCts.Token), _receiveCts.Token);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка подключения AnswerWebSocket: " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Unlike the audio client, this throws InvalidOperationException when the socket is not
        /// open, and rethrows send failures after logging them.
        /// </summary>
        public async Task SendMessageAsync(string message, CancellationToken cancellationToken = default)
        {
            if (_webSocket?.State == WebSocketState.Open)
            {
                try
                {
                    var buffer = System.Text.Encoding.UTF8.GetBytes(message);
                    await _webSocket.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Text, true, cancellationToken);
                }
                catch (Exception ex)
                {
                    Logger.Error("Ошибка отправки сообщения через AnswerWebSocket: " + ex.Message, ex);
                    throw;
                }
            }
            else
            {
                Logger.Warning($"Попытка отправить сообщение при закрытом AnswerWebSocket, состояние: {_webSocket?.State}");
                throw new InvalidOperationException("WebSocket не подключен");
            }
        }

        /// <summary>
        /// Each outer pass reads one whole message with a fresh 4096-byte buffer and decoder, then
        /// raises MessageReceived on this background task. Binary frames are read but not appended,
        /// so a binary-only or empty message raises nothing. A close frame or an error raises
        /// OnDisconnected, while cancellation ends the loop quietly.
        /// </summary>
        private async Task ReceiveLoop(CancellationToken cancellationToken)
        {
            try
            {
                while (_webSocket?.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
                {
                    var buffer = new byte[4096];
                    var messageBuilder = new System.Text.StringBuilder();
                    var decoder = System.Text.Encoding.UTF8.GetDecoder();
                    
                    // Читаем сообщение полностью (может быть фрагментированным)
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);

                        if (result.MessageType == WebSocketMessageType.Close || result.CloseStatus.HasValue)
                        {
                            Logger.Info("AnswerWebSocket соединение закрыто сервером");
                            OnDisconnected?.Invoke();
                            return;
                        }

                        if (result.MessageType == WebSocketMessageType.Text)
                        {
                            // One decoder per message keeps a multi-byte UTF-8 character that is
                            // split across frames intact.
                            var chunk = new char[decoder.GetCharCount(buffer, 0, result.Count, result.EndOfMessage)];
                            decoder.GetChars(buffer, 0, result.Count, chunk, 0, result.EndOfMessage);
                            messageBuilder.Append(chunk);
                        }
                    }
                    while (!result.EndOfMessage);
                    
                    // Обрабатываем полное сообщение
                    if (messageBuilder.Length > 0)
                    {
                        MessageReceived?.Invoke(messageBuilder.ToString());
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Это нормально при отключении или отмене операции
                Logger.Debug($"ReceiveLoop завершен по запросу (OperationCanceledException)");
            }
            catch (Exception ex)
            {
                Logger.Error($"Ошибка в ReceiveLoop: {ex.Message}", ex);
                OnDisconnected?.Invoke();
            }
        }

        /// <summary>
        /// Cancels the receive loop first, then picks the close step by state. Open sends a full
        /// close handshake, CloseReceived only answers the server's close, and any other state goes
        /// straight to disposal. The finally block disposes and nulls the socket even when closing
        /// fails, so ConnectAsync and StopAsync can call this repeatedly.
        /// </summary>
        private async Task CloseAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                if (_webSocket == null)
                    return;

                _receiveCts?.Cancel();
                
                var state = _webSocket.State;
                
                switch (state)
                {
                    case WebSocketState.Open:
                        Logger.Debug($"Закрытие AnswerWebSocket (NormalClosure)");
                        await _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Client closing", cancellationToken).ConfigureAwait(false);
                        break;
                    case WebSocketState.CloseReceived:
                        Logger.Debug($"Ответ на CloseReceived (CloseOutputAsync)");
                        await _webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Ack server close", cancellationToken).ConfigureAwait(false);
                        break;
                    default:
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                // Нормально при закрытии
            }
            catch (Exception ex)
            {
                Logger.Warning("Ошибка при закрытии AnswerWebSocket: " + ex.Message);
            }
            finally
            {
                _webSocket?.Dispose();
                _webSocket = null;
            }
        }

        /// <summary>
        /// Runs the blocking Stop, then cancels and disposes both token sources. The socket is
        /// normally already null after Stop closes it.
        /// </summary>
        public void Dispose()
        {
            Stop();
            _receiveCts?.Cancel();
            _receiveCts?.Dispose();
            _reconnectCts?.Cancel();
            _reconnectCts?.Dispose();
            _webSocket?.Dispose();
        }
    }
}
