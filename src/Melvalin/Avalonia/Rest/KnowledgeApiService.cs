using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Rest
{
    /// <summary>
    /// Outcome of a knowledge-base call: Success for a 2xx answer; otherwise the HTTP status and the
    /// server's "error" text, or IsException with the client-side message when no answer came.
    /// </summary>
    internal class KnowledgeResponse
    {
        public bool Success { get; set; }
        public HttpStatusCode? StatusCode { get; set; }
        public string Error { get; set; } = string.Empty;
        public bool IsException { get; set; }
    }

    internal sealed class KnowledgeStatusResponse : KnowledgeResponse
    {
        /// <summary>
        /// IN_PROGRESS, FINISHED, ERROR or NOT_FOUND.
        /// </summary>
        public string Status { get; set; } = string.Empty;
        public long DataSizeBytes { get; set; }
    }

    internal sealed class KnowledgeFile
    {
        public long Id { get; set; }
        public string Filename { get; set; } = string.Empty;
        public long DataSizeBytes { get; set; }
    }

    internal sealed class KnowledgeFilesResponse : KnowledgeResponse
    {
        public List<KnowledgeFile> Files { get; set; } = [];
        public long TotalSizeBytes { get; set; }
        public long MaxSizeBytes { get; set; }
    }

    internal sealed class KnowledgeUploadResponse : KnowledgeResponse;

    internal sealed class KnowledgeDeleteResponse : KnowledgeResponse;

    /// <summary>
    /// Knowledge-base files of the user on the server: upload, list, delete, processing status and
    /// the remaining upload allowance.
    /// </summary>
    internal sealed class KnowledgeApiService
    {
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
        private readonly HttpClient _httpClient = HttpClientProvider.GetClient();

        public Task<KnowledgeStatusResponse?> GetStatusAsync(string userId)
            => SendAsync<KnowledgeStatusResponse>(() => _httpClient.GetAsync(Url("/api/knowledge/status", userId)));

        public Task<KnowledgeFilesResponse?> GetFilesAsync(string userId)
            => SendAsync<KnowledgeFilesResponse>(() => _httpClient.GetAsync(Url("/api/knowledge/files", userId)));

        public Task<KnowledgeDeleteResponse?> DeleteFileAsync(string userId, long fileId)
            => SendAsync<KnowledgeDeleteResponse>(() => _httpClient.DeleteAsync(Url("/api/knowledge/files/" + fileId, userId)));

        /// <summary>
        /// The file is read whole into memory. Only its name, without the directory, is sent as the
        /// upload file name.
        /// </summary>
        public Task<KnowledgeUploadResponse?> UploadAsync(string userId, string path)
            => SendAsync<KnowledgeUploadResponse>(async () =>
            {
                using var content = new MultipartFormDataContent();
                content.Add(new StringContent(userId), "userId");
                content.Add(new ByteArrayContent(await File.ReadAllBytesAsync(path).ConfigureAwait(false)), "file", Path.GetFileName(path));
                return await _httpClient.PostAsync(Const.REST_SERVER_URI + "/api/knowledge/upload", content).ConfigureAwait(false);
            });

        /// <summary>
        /// Null when the server could not be asked.
        /// </summary>
        public async Task<int?> GetRemainingRequestsAsync(string userId)
        {
            // This call is not retried. A non-2xx answer, a body that is not an integer, or a
            // network failure or timeout all give null.
            try
            {
                using var response = await _httpClient.GetAsync(Url("/api/knowledge/remaining", userId)).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    return null;
                return int.TryParse((await response.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim(), out var remaining) ? remaining : null;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                Melvalin.Avalonia.Services.LogHelper.Log("[Knowledge] Remaining requests check failed: " + ex.Message, ex);
                return null;
            }
        }

        private static string Url(string path, string userId)
            => Const.REST_SERVER_URI + path + "?userId=" + Uri.EscapeDataString(userId);

        /// <summary>
        /// Every handled outcome returns a T, so callers test Success and IsException rather than
        /// catching.
        /// </summary>
        private static async Task<T?> SendAsync<T>(Func<Task<HttpResponseMessage>> send) where T : KnowledgeResponse, new()
        {
            try
            {
                using var response = await send().ConfigureAwait(false);
                // The body is read before the status is checked so that a failed answer can still
                // supply its error text.
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A 2xx answer with an empty or JSON null body gives a default T, with only
                // Success set.
                var result = response.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(body)
                    ? JsonSerializer.Deserialize<T>(body, JsonOptions) ?? new T()
                    : new T();
                // Success comes from the HTTP status and overrides any value deserialised from the
                // body.
                result.Success = response.IsSuccessStatusCode;
                if (!result.Success)
                {
                    result.StatusCode = response.StatusCode;
                    result.Error = ReadError(body);
                }

                return result;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or JsonException)
            {
                Melvalin.Avalonia.Services.LogHelper.Log("[Knowledge] Request failed: " + ex.Message, ex);
                return new T { IsException = true, Error = ex.Message };
            }
        }

        /// <summary>
        /// A JSON body without an "error" field gives an empty string. A body that is not JSON,
        /// including an empty one, is returned trimmed.
        /// </summary>
        private static string ReadError(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                return doc.RootElement.TryGetProperty("error", out var error) ? error.GetString() ?? string.Empty : string.Empty;
            }
            catch (JsonException)
            {
                return body.Trim();
            }
        }
    }
}
