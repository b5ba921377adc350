using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Recognize;

/// <summary>
/// The speech-recognition socket of one audio source: sends binary PCM (16 kHz, 16-bit, mono)
/// and raises the server's text messages (results "type=…, alternatives=[…]" or JSON, and
/// notices such as [START_RECOGNIZE]) for AudioMessageProcessor. After connecting it sends a
/// CONFIG request and counts as connected only once the server answers HANDSHAKE_SUCCESS.
/// </summary>
internal sealed class RecognizeClient : IDisposable
{
    private readonly ITemplateProvider _templateProvider;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private ClientWebSocket? _webSocket;
    private CancellationTokenSource? _receiveCts;
    private bool _handshakeCompleted;
    private bool _closing;

    public RecognizeClient(AvaloniaChatMessageHandler chatMessageHandler, ITemplateProvider templateProvider)
    {
        _templateProvider = templateProvider;
    }

    public event Action<string>? MessageReceived;

    /// <summary>Raised with a reason when the server closes the socket or receiving fails.</summary>
    public event Action<string>? OnDisconnected;

    public bool IsConnected => _webSocket is { State: WebSocketState.Open } && _handshakeCompleted;

    /// <summary>
    /// The socket address is the current REST host with the ws scheme: https://host gives
    /// wss://host/stt?userId=….
    /// </summary>
    public static Uri BuildUri(string restServerUri, string userId)
    {
        var builder = new UriBuilder(restServerUri.TrimEnd('/') + "/stt");
        builder.Scheme = builder.Scheme == Uri.UriSchemeHttp ? "ws" : "wss";
        builder.Port = builder.Uri.IsDefaultPort ? -1 : builder.Port;
        builder.Query = "userId=" + Uri.EscapeDataString(userId);
        return builder.Uri;
    }

    /// <summary>
    /// A null source means the configured one.
    /// </summary>
    public async Task<bool> ConnectAsync(RuntimeConfiguration config, AudioSourceType? source, CancellationToken cancellationToken = default)
    {
        var uri = BuildUri(ServerUriManager.RestServerUri, AppState.UserId);
        LogHelper.Log($"[RecognizeClient] Подключение к {uri.GetLeftPart(UriPartial.Path)}, source={source ?? config.AudioSourceType}");
        try
        {
            _webSocket = new ClientWebSocket();
            var token = UserInfoStore.LoadUserInfo()?.Token;
            if (!string.IsNullOrEmpty(token))
            {
                _webSocket.Options.SetRequestHeader("Authorization", "Bearer " + token);
            }

            await _webSocket.ConnectAsync(uri, cancellationToken).ConfigureAwait(false);
            await SendTextAsync(BuildConfigRequest(config, source ?? config.AudioSourceType), cancellationToken).ConfigureAwait(false);

            var response = await ReceiveTextAsync(_webSocket, cancellationToken).ConfigureAwait(false);
            if (!string.Equals(response?.Trim(), "HANDSHAKE_SUCCESS", StringComparison.Ordinal))
            {
                LogHelper.Log($"[RecognizeClient] Ожидалось HANDSHAKE_SUCCESS, получено: '{response}'");
                // A notice in place of the handshake (for example [ZERO_BALANCE]) still goes to
                // the processor so the user sees why recognition did not start.
                if (!string.IsNullOrWhiteSpace(response))
                {
                    MessageReceived?.Invoke(response);
                }

                await CloseAsync().ConfigureAwait(false);
                return false;
            }

            _handshakeCompleted = true;
            _receiveCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var socket = _webSocket;
            var receiveToken = _receiveCts.Token;
            _ = Task.Run(() => ReceiveLoopAsync(socket, receiveToken), CancellationToken.None);
            LogHelper.Log("[RecognizeClient] Соединение установлено, handshake подтверждён");
            return true;
        }
        catch (Exception ex)
        {
            LogHelper.Log("[RecognizeClient] Ошибка подключения: " + ex.Message, ex);
            _webSocket?.Dispose();
            _webSocket = null;
            return false;
        }
    }

    /// <summary>
    /// {"requestType":"CONFIG","payload":"{…}"}: the payload is itself JSON text with the user,
    /// the recognition model and mode, the source and the template's audio languages.
    /// </summary>
    private string BuildConfigRequest(RuntimeConfiguration config, AudioSourceType source)
    {
        var template = _templateProvider.GetSelectedTemplateModel();
        var payload = JsonSerializer.Serialize(new
        {
            userId = AppState.UserId,
            sttModel = config.SttModel.ToString(),
            multiLangModelMode = config.MultiLangModelMode.ToString(),
            audioSource = source.ToString(),
            sourceLanguage = template?.SourceLanguage ?? string.Empty,
            audioLanguages = template?.AudioLanguages ?? [],
            domain = ClientDomainSettings.CurrentDomain.ToString(),
        });
        return JsonSerializer.Serialize(new RequestDto { RequestType = RequestType.CONFIG, Payload = payload });
    }

    public async Task SendAudioAsync(byte[] audioChunk, CancellationToken cancellationToken = default)
    {
        var socket = _webSocket;
        if (socket?.State != WebSocketState.Open)
        {
            throw new InvalidOperationException("STT WebSocket is not open.");
        }

        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await socket.SendAsync(new ArraySegment<byte>(audioChunk), WebSocketMessageType.Binary, true, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task SendTextAsync(string text, CancellationToken cancellationToken)
    {
        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _webSocket!.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// One whole text message; null when the server closes first. Binary frames are skipped.
    /// </summary>
    private static async Task<string?> ReceiveTextAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[4096];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            if (result.MessageType == WebSocketMessageType.Text)
            {
                message.Write(buffer, 0, result.Count);
            }

            if (result.EndOfMessage && message.Length > 0)
            {
                return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            }
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        string reason;
        try
        {
            string? text;
            while ((text = await ReceiveTextAsync(socket, cancellationToken).ConfigureAwait(false)) is not null)
            {
                MessageReceived?.Invoke(text);
            }

            reason = "STT WebSocket closed by server: " + socket.CloseStatusDescription;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            reason = "STT WebSocket receive error: " + ex.Message;
        }

        // A close this client started is not a disconnect.
        if (!_closing)
        {
            LogHelper.Log("[RecognizeClient] " + reason);
            OnDisconnected?.Invoke(reason);
        }
    }

    public async Task CloseAsync()
    {
        _closing = true;
        var socket = _webSocket;
        if (socket?.State == WebSocketState.Open)
        {
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Closing", timeout.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogHelper.Log("[RecognizeClient] Ошибка при закрытии: " + ex.Message);
            }
        }

        _receiveCts?.Cancel();
        _handshakeCompleted = false;
    }

    public void Dispose()
    {
        _closing = true;
        _handshakeCompleted = false;
        _receiveCts?.Cancel();
        _receiveCts?.Dispose();
        _receiveCts = null;
        _webSocket?.Dispose();
        _webSocket = null;
    }
}
