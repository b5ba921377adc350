/*
 * Runs a local HTTP listener that a browser extension joins over WebSocket, and lets the app ask
 * that extension for page text. StartAsync starts the listener and a background accept loop; each
 * accepted socket replaces the previous one and gets its own receive loop, which reassembles text
 * messages, parses them as JSON and raises OnMessageReceived on a separate task.
 * GetTextFromBrowserAsync sends a getText command and waits for getTextResult through a temporary
 * OnMessageReceived handler. _webSocket is shared by all these paths and is read or swapped only
 * under _lock.
 */
using System;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Services
{
    /// <summary>
    /// WebSocket сервер для связи с расширением браузера.
    /// Расширение подключается как клиент.
    /// </summary>
    internal sealed class ChromeWebSocketService : IDisposable
    {
        private readonly string _url;
        private HttpListener? _listener;
        /// <summary>
        /// The one current client; a newer connection aborts and replaces it.
        /// </summary>
        private WebSocket? _webSocket;
        private bool _isRunning;
        private readonly object _lock = new();
        /// <summary>
        /// Cancels the accept loop and every receive loop together; StartAsync creates a new one
        /// after Stop because a cancelled source cannot be reset.
        /// </summary>
        private CancellationTokenSource _cts = new();
        /// <summary>
        /// Lets one GetTextFromBrowserAsync call run at a time, since replies carry no request id
        /// and any getTextResult would complete every waiting request.
        /// </summary>
        private readonly SemaphoreSlim _requestLock = new(1, 1);

        public event Action? OnClientConnected;
        public event Action? OnClientDisconnected;
        public event Action<JsonElement>? OnMessageReceived;

        public ChromeWebSocketService(string url = "http://127.0.0.1:17866/")
        {
            _url = url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/";
        }

        public bool IsConnected
        {
            get
            {
                lock (_lock)
                {
                    return _webSocket?.State == WebSocketState.Open;
                }
            }
        }

        public async Task StartAsync()
        {
            if (_isRunning)
                return;

            if (_cts.IsCancellationRequested)
                _cts = new CancellationTokenSource();

            _listener = new HttpListener();
            _listener.Prefixes.Add(_url);
            _listener.Start();
            _isRunning = true;

            // The accept loop runs detached, so StartAsync returns once the listener is started
            // rather than waiting for a client.
            SafeTask.Run(() => AcceptLoopAsync(_cts.Token), "ChromeWebSocketService.AcceptLoop");
            await Task.Yield();
        }

        /// <summary>
        /// Запрашивает текст с активной web-страницы.
        /// </summary>
        public async Task<string> GetTextFromBrowserAsync(
            string mode,
            int timeoutMs = 10000,
            CancellationToken cancellationToken = default)
        {
            await _requestLock.WaitAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                WebSocket? socket;
                lock (_lock)
                {
                    socket = _webSocket;
                }

                if (socket == null || socket.State != WebSocketState.Open)
                    throw new InvalidOperationException("WebSocket не подключен");

                // RunContinuationsAsynchronously keeps the caller's continuation off the thread
                // that runs Handler, which is the task started by ProcessMessage.
                var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

                void Handler(JsonElement json)
                {
                    try
                    {
                        // Messages without cmd and any command other than getTextResult are
                        // ignored, so the wait goes on until the real result or the timeout.
                        if (!json.TryGetProperty("cmd", out var cmd))
                            return;

                        var command = cmd.GetString();

                        // getTextAck может прийти как отдельное сообщение.
                        // Его нельзя завершать ошибкой, иначе GUI считает, что расширение не ответило.
                        if (command == "getTextAck")
                            return;

                        if (command != "getTextResult")
                            return;

                        // A missing or false ok field counts as failure, and so does an ok reply
                        // with empty text; the error then carries source and url to show which
                        // page was tried.
                        var ok = json.TryGetProperty("ok", out var okEl) && okEl.GetBoolean();
                        var text = json.TryGetProperty("text", out var textEl) ? (textEl.GetString() ?? string.Empty) : string.Empty;
                        var source = json.TryGetProperty("source", out var sourceEl) ? (sourceEl.GetString() ?? string.Empty) : string.Empty;
                        var url = json.TryGetProperty("url", out var urlEl) ? (urlEl.GetString() ?? string.Empty) : string.Empty;

                        if (ok && !string.IsNullOrEmpty(text))
                        {
                            tcs.TrySetResult(text);
                        }
                        else
                        {
                            tcs.TrySetException(new InvalidOperationException($"Ошибка извлечения текста: {source} {url}"));
                        }

                        // Unsubscribing here keeps later messages away from a finished request;
                        // the finally below removes it again, which does nothing for a handler
                        // already removed.
                        OnMessageReceived -= Handler;
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetException(ex);
                        OnMessageReceived -= Handler;
                    }
                }

                // Subscribed before the request is sent so a quick reply cannot arrive while
                // nothing is listening.
                OnMessageReceived += Handler;

                try
                {
                    await SendGetTextRequestAsync(mode, cancellationToken).ConfigureAwait(false);

                    // Whichever finishes first wins, the reply or a delay of timeoutMs; cancelling
                    // cancellationToken ends the delay early, so cancellation also surfaces here
                    // as TimeoutException.
                    var completed = await Task.WhenAny(
                        tcs.Task,
                        Task.Delay(timeoutMs, cancellationToken)).ConfigureAwait(false);

                    if (completed != tcs.Task)
                        throw new TimeoutException("Таймаут ожидания ответа от расширения");

                    return await tcs.Task.ConfigureAwait(false);
                }
                finally
                {
                    OnMessageReceived -= Handler;
                }
            }
            finally
            {
                _requestLock.Release();
            }
        }

        public void Stop()
        {
            // Clearing the flag first lets the accept loop treat the exception from the stopped
            // listener as a normal exit; the cancellation makes pending receives end, after which
            // each receive loop's finally disposes its socket.
            _isRunning = false;

            try
            {
                _cts.Cancel();
            }
            catch
            {
            }

            try
            {
                _listener?.Stop();
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            // Stop runs first so both loops are winding down before the socket, listener, token
            // source and semaphore are disposed.
            Stop();

            try
            {
                _webSocket?.Dispose();
            }
            catch
            {
            }

            try
            {
                _listener?.Close();
            }
            catch
            {
            }

            _cts.Dispose();
            _requestLock.Dispose();
        }

        private async Task AcceptLoopAsync(CancellationToken cancellationToken)
        {
            while (_isRunning && !cancellationToken.IsCancellationRequested)
            {
                HttpListenerContext context;

                try
                {
                    if (_listener == null)
                        break;

                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (HttpListenerException) when (!_isRunning)
                {
                    // An HttpListenerException ends the loop only after Stop has cleared
                    // _isRunning; while still running it falls to the next catch, is logged and
                    // the loop waits for the next request.
                    break;
                }
                catch (Exception ex)
                {
                    LogHelper.Log($"Chrome WebSocket listener error: {ex.Message}", ex);
                    continue;
                }

                if (!context.Request.IsWebSocketRequest)
                {
                    await HandleHealthRequestAsync(context).ConfigureAwait(false);
                    continue;
                }

                // A WebSocket request whose Origin is an http or https page is refused with 403;
                // requests from the extension or with no Origin go on to the handshake.
                if (IsWebPageOrigin(context.Request.Headers["Origin"]))
                {
                    try
                    {
                        context.Response.StatusCode = 403;
                        context.Response.Close();
                    }
                    catch
                    {
                    }

                    continue;
                }

                try
                {
                    var wsContext = await context.AcceptWebSocketAsync(subProtocol: null).ConfigureAwait(false);

                    lock (_lock)
                    {
                        // Only one client is kept: the earlier socket is aborted and disposed
                        // here, which ends its receive loop, and that loop's finally then leaves
                        // the new _webSocket alone because the reference no longer matches.
                        if (_webSocket != null && !ReferenceEquals(_webSocket, wsContext.WebSocket))
                        {
                            try
                            {
                                _webSocket.Abort();
                                _webSocket.Dispose();
                            }
                            catch
                            {
                            }
                        }

                        _webSocket = wsContext.WebSocket;
                    }

                    OnClientConnected?.Invoke();

                    // Handled on its own task, so the loop keeps accepting new connections.
                    var connectedSocket = wsContext.WebSocket;
                    // connectedSocket pins this connection for the lambda, so the task keeps its
                    // own socket even after _webSocket is replaced.
                    SafeTask.Run(() => HandleWebSocketConnectionAsync(connectedSocket, cancellationToken), "ChromeWebSocketService.Connection");
                }
                catch (Exception ex)
                {
                    LogHelper.Log($"Chrome WebSocket accept error: {ex.Message}", ex);

                    try
                    {
                        context.Response.StatusCode = 500;
                        context.Response.Close();
                    }
                    catch
                    {
                    }
                }
            }
        }

        private static bool IsWebPageOrigin(string? origin)
        {
            if (string.IsNullOrEmpty(origin))
                return false;

            if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri))
                return true;

            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
        }

        /// <summary>
        /// Answers GET / and GET /health with 200 and body "OK" and every other plain request with
        /// 404; failures while responding are swallowed so the accept loop carries on.
        /// </summary>
        private static async Task HandleHealthRequestAsync(HttpListenerContext context)
        {
            try
            {
                var path = context.Request.Url?.AbsolutePath;

                if (context.Request.HttpMethod == "GET" &&
                    (path == "/health" || path == "/"))
                {
                    var response = Encoding.UTF8.GetBytes("OK");

                    context.Response.StatusCode = 200;
                    context.Response.ContentType = "text/plain";
                    await context.Response.OutputStream.WriteAsync(response, 0, response.Length).ConfigureAwait(false);
                    context.Response.Close();
                    return;
                }

                context.Response.StatusCode = 404;
                context.Response.Close();
            }
            catch
            {
            }
        }

        private async Task HandleWebSocketConnectionAsync(WebSocket webSocket, CancellationToken cancellationToken)
        {
            // Each receive fills at most this 64 KiB buffer; longer messages arrive in several
            // parts that are appended to the MemoryStream until EndOfMessage.
            var buffer = new byte[65536];

            try
            {
                while (webSocket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
                {
                    using var ms = new System.IO.MemoryStream();

                    WebSocketReceiveResult result;

                    do
                    {
                        result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken)
                            .ConfigureAwait(false);

                        // On a Close frame the close handshake is answered and the loop exits;
                        // returning still runs the finally below, which disposes the socket and
                        // raises OnClientDisconnected as well.
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            try
                            {
                                await webSocket.CloseAsync(
                                    WebSocketCloseStatus.NormalClosure,
                                    "bye",
                                    cancellationToken).ConfigureAwait(false);
                            }
                            catch
                            {
                            }

                            OnClientDisconnected?.Invoke();
                            return;
                        }

                        if (result.Count > 0)
                        {
                            ms.Write(buffer, 0, result.Count);
                        }
                    }
                    while (!result.EndOfMessage);

                    // Binary messages are read in full and then dropped; only text is treated as
                    // JSON.
                    if (result.MessageType != WebSocketMessageType.Text)
                        continue;

                    var message = Encoding.UTF8.GetString(ms.ToArray());
                    ProcessMessage(message);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                LogHelper.Log($"Chrome WebSocket receive error: {ex.Message}", ex);
            }
            finally
            {
                try
                {
                    webSocket.Dispose();
                }
                catch
                {
                }

                // Cleared only if no newer client has taken the slot, so an old connection that
                // ends late cannot null out the active one.
                lock (_lock)
                {
                    if (ReferenceEquals(_webSocket, webSocket))
                    {
                        _webSocket = null;
                    }
                }

                OnClientDisconnected?.Invoke();
            }
        }

        private void ProcessMessage(string message)
        {
            try
            {
                // The document is disposed when this method returns, so the root is cloned to give
                // handlers an element that stays valid afterwards.
                using var doc = JsonDocument.Parse(message);
                var root = doc.RootElement.Clone();

                // Handlers run on their own task so a slow subscriber does not stall the receive
                // loop; invalid JSON is logged and dropped in the catch below.
                SafeTask.Run(() => OnMessageReceived?.Invoke(root), "ChromeWebSocketService.OnMessageReceived");
            }
            catch (Exception ex)
            {
                LogHelper.Log($"Chrome WebSocket JSON parse error: {ex.Message}", ex);
            }
        }

        private async Task SendGetTextRequestAsync(string mode, CancellationToken cancellationToken)
        {
            WebSocket? socket;
            lock (_lock)
            {
                socket = _webSocket;
            }

            if (socket == null || socket.State != WebSocketState.Open)
                throw new InvalidOperationException("WebSocket не подключен");

            // Sent as a single text frame {"cmd":"getText","mode":...}, with mode passed through
            // unchanged.
            var msg = JsonSerializer.SerializeToUtf8Bytes(new
            {
                cmd = "getText",
                mode = mode
            });

            await socket.SendAsync(new ArraySegment<byte>(msg), WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);
        }
    }
}
