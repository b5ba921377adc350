/*
 * Client for the audio-streaming socket used during recording. ConnectAsync opens the socket,
 * sends a CONFIG handshake, and requires the first text reply to be HANDSHAKE_SUCCESS. Only then
 * does it start ReceiveLoop, which raises MessageReceived for each later text message. The
 * handshake reply itself is read by ReceiveTextOnceAsync and never reaches subscribers.
 * SendAudioAsync sends each chunk as one binary message. StopRecordingAsync calls CloseAsync and
 * then Dispose to release the client.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using CyroBex.Models;
using CyroBex.Utils;

namespace CyroBex.WebSocket
{
    public class WebSocketClient : IDisposable
    {
        private ClientWebSocket? _webSocket;
        private CancellationTokenSource? _receiveCts;
        private readonly AppConfiguration _config;
        /// <summary>
        /// Set once the server confirms the handshake. IsConnected requires it as well as an open
        /// socket.
        /// </summary>
        private bool _handshakeCompleted;

        public event Action<string>? MessageReceived;
        public event Action? OnDisconnected;

        public bool IsConnected => _webSocket is { State: WebSocketState.Open } && _handshakeCompleted;

        public WebSocketClient(AppConfiguration config)
        {
            _config = config;
        }

        /// <summary>
        /// Closes any earlier socket, then connects, sends the handshake and reads one reply, in
        /// that order. The receive loop starts only afterwards, so nothing else reads the socket
        /// while the reply is awaited. A wrong or missing reply closes the socket and returns
        /// false, and exceptions are logged and also return false.
        /// </summary>
        public async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
        {
            Logger.Info($"Подключение к WebSocket: {_config.WebSocketServerUri}");
            try
            {
                // Сначала закрываем старое соединение, если есть
                await CloseAsync(cancellationToken);
                
                _webSocket = new ClientWebSocket();
                var uri = _config.WebSocketServerUri + "?userId=" + _config.UserId;
                Logger.Debug($"Подключение к URI: {uri}");
                await _webSocket.ConnectAsync(new Uri(uri), cancellationToken);

                // Обязательный handshake после коннекта
                await SendHandshakeAsync(cancellationToken);
                // Ждём ответа сервера и проверяем, что это HANDSHAKE_SUCCESS
                var response = await ReceiveTextOnceAsync(cancellationToken);
                // A close frame makes ReceiveTextOnceAsync return null, which also fails this
                // check.
                if (!string.Equals(response?.Trim(), "HANDSHAKE_SUCCESS", StringComparison.Ordinal))
                {
                    Logger.Error($"Ожидалось HANDSHAKE_SUCCESS, получено: '{response}'");
                    await CloseAsync(cancellationToken);
                    return false;
                }
                _handshakeCompleted = true;
                
                // Начинаем прием сообщений в отдельном потоке
                _receiveCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                _ = Task.Run(() => ReceiveLoop(_receiveCts.Token), _receiveCts.Token);
                Logger.Info("WebSocket успешно подключен и handshake подтверждён");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка подключения WebSocket: " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// The data field holds the user-id object already serialized to a JSON string. It is
        /// therefore sent as a string value inside the outer object, not as a nested object. Send
        /// errors are logged and rethrown to ConnectAsync.
        /// </summary>
        private async Task SendHandshakeAsync(CancellationToken cancellationToken)
        {
            try
            {
                Logger.Info("Отправка handshake-конфигурации на сервер");
                var configJson = JsonSerializer.Serialize(new { userId = _config.UserId });
                var handshakeMessage = JsonSerializer.Serialize(new { type = "CONFIG", data = configJson });
                var buffer = Encoding.UTF8.GetBytes(handshakeMessage);
                await _webSocket!.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Text, true, cancellationToken);
                Logger.Info("Handshake отправлен, ожидаем HANDSHAKE_SUCCESS");
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка отправки handshake: " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Reads frames into a 2048-byte buffer until a text message ends, skipping binary frames.
        /// A close frame raises OnDisconnected and returns null.
        /// </summary>
        private async Task<string?> ReceiveTextOnceAsync(CancellationToken cancellationToken)
        {
            // Читаем одно текстовое сообщение
            var buffer = new byte[2048];
            var sb = new StringBuilder();
            while (true)
            {
                var result = await _webSocket!.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close || result.CloseStatus.HasValue)
                {
                    OnDisconnected?.Invoke();
                    return null;
                }
                if (result.MessageType == WebSocketMessageType.Text)
                {
                    sb.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    if (result.EndOfMessage) break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// When the socket is not open, the chunk is dropped with only a warning and the recorder
        /// keeps running. A failed send is logged and rethrown to the caller; during recording,
        /// that caller is the callback StartRecordHandler gave to RecordingService.
        /// </summary>
        public async Task SendAudioAsync(byte[] audioChunk, CancellationToken cancellationToken = default)
        {
            if (_webSocket?.State == WebSocketState.Open)
            {
                try
                {
                    await _webSocket.SendAsync(new ArraySegment<byte>(audioChunk), WebSocketMessageType.Binary, true, cancellationToken);
                }
                catch (Exception ex)
                {
                    Logger.Error("Ошибка отправки аудио чанка: " + ex.Message, ex);
                    throw;
                }
            }
            else
            {
                Logger.Warning($"Попытка отправить аудио при закрытом WebSocket, состояние: {_webSocket?.State}");
            }
        }

        /// <summary>
        /// Uses a fresh 4096-byte buffer and decoder for each message, appends only text frames,
        /// and raises nothing for empty results. A close frame or any error other than cancellation
        /// raises OnDisconnected.
        /// </summary>
        private async Task ReceiveLoop(CancellationToken cancellationToken)
        {
            try
            {
                while (_webSocket?.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
                {
                    var buffer = new byte[4096];
                    var messageBuilder = new System.Text.StringBuilder();
                    var decoder = Encoding.UTF8.GetDecoder();
                    
                    // Читаем сообщение полностью (может быть фрагментированным)
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);

                        if (result.MessageType == WebSocketMessageType.Close || result.CloseStatus.HasValue)
                        {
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
        /// Only an Open socket gets a close handshake, governed by the caller's token, and a
        /// failure there is only logged. Afterwards the receive loop is cancelled and the socket is
        /// disposed and cleared, so a later ConnectAsync starts fresh.
        /// </summary>
        public async Task CloseAsync(CancellationToken cancellationToken = default)
        {
            Logger.Debug($"Закрытие WebSocket соединения");
            
            if (_webSocket?.State == WebSocketState.Open)
            {
                try
                {
                    await _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", cancellationToken);
                    Logger.Debug($"WebSocket закрыт нормально");
                }
                catch (Exception ex)
                {
                    Logger.Warning("Ошибка при закрытии WebSocket: " + ex.Message);
                }
            }
            
            _receiveCts?.Cancel();
            _webSocket?.Dispose();
            _webSocket = null;
        }

        /// <summary>
        /// Sends no close frame; it only cancels the receive loop and releases the socket and token
        /// source. This is why StopRecordingAsync calls CloseAsync before it.
        /// </summary>
        public void Dispose()
        {
            _receiveCts?.Cancel();
            _webSocket?.Dispose();
            _receiveCts?.Dispose();
            // A later CloseAsync (a second stop) then finds nothing left to cancel.
            _receiveCts = null;
        }
    }
}
