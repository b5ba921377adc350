using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Recognize;

/// <summary>
/// Recognition requests made over HTTP beside the socket: "recognize now" asks the server to
/// finish the phrase in progress (its result arrives on the socket as a final or [NO_TEXT]), and
/// a manual multi-language recording is uploaded whole as WAV and recognised in one answer.
/// </summary>
internal sealed class SttRestService
{
    private readonly HttpClient _httpClient = HttpClientProvider.GetClient();

    private sealed class RecognizeResponseDto
    {
        [JsonPropertyName("text")]
        public string? Text { get; set; }
    }

    public async Task RecognizeNowAsync(ITemplateProvider templateProvider)
    {
        // The body is built once, so every retry sends the same settings.
        var body = JsonSerializer.Serialize(new RequestDto
        {
            RequestType = RequestType.FINISH_MANUAL_RECOGNIZE,
            Payload = BuildPayload(templateProvider),
        });

        using var response = await HttpRetryHelper.RunWithRetryAsync(() =>
        {
            // A new request is made per attempt because HttpClient will not send the same
            // HttpRequestMessage twice.
            var request = CreateRequest("/stt/recognize-now");
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            return _httpClient.SendAsync(request);
        }).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Returns the recognised text, empty when the server heard nothing.
    /// </summary>
    public async Task<string> UploadManualRecognizeAsync(byte[] wavBytes, ITemplateProvider templateProvider)
    {
        var payload = BuildPayload(templateProvider);
        // The payload is built once, but the multipart content is rebuilt inside the lambda so
        // that each attempt sends a fresh request.
        using var response = await HttpRetryHelper.RunWithRetryAsync(() =>
        {
            var content = new MultipartFormDataContent();
            var file = new ByteArrayContent(wavBytes);
            file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
            content.Add(file, "file", "recording.wav");
            content.Add(new StringContent(payload, Encoding.UTF8, "application/json"), "payload");
            var request = CreateRequest("/stt/recognize-file");
            request.Content = content;
            return _httpClient.SendAsync(request);
        }).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // A missing field, a null Text or a JSON null body all give an empty string. Surrounding
        // spaces are trimmed.
        return JsonSerializer.Deserialize<RecognizeResponseDto>(json)?.Text?.Trim() ?? string.Empty;
    }

    private static HttpRequestMessage CreateRequest(string path)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, Const.REST_SERVER_URI + path);
        // Without a stored token, the request is still sent, with no Authorization header.
        var token = UserInfoStore.LoadUserInfo()?.Token;
        if (!string.IsNullOrEmpty(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return request;
    }

    private static string BuildPayload(ITemplateProvider templateProvider)
    {
        var config = AppState.RuntimeConfig;
        var template = templateProvider.GetSelectedTemplateModel();
        // The anonymous property names become the JSON names. With no runtime config, sttModel and
        // multiLangModelMode are null. With no selected template, the language fields are empty.
        return JsonSerializer.Serialize(new
        {
            userId = AppState.UserId,
            sttModel = config?.SttModel.ToString(),
            multiLangModelMode = config?.MultiLangModelMode.ToString(),
            sourceLanguage = template?.SourceLanguage ?? string.Empty,
            audioLanguages = template?.AudioLanguages ?? [],
            domain = ClientDomainSettings.CurrentDomain.ToString(),
        });
    }
}
