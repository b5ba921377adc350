/*
 * Sends client error diagnostics to the REST server as JSON, optionally with the tail of the local
 * log appended. Both methods catch every exception, so reporting failures never reach the caller;
 * SendClientErrorWithLogAsync builds the combined message and then hands it to
 * SendClientErrorAsync.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

using Melvalin.Avalonia.Rest;

namespace Melvalin.Avalonia.Services
{
    /// <summary>
    /// Отправка диагностики ошибок клиента на сервер.
    /// </summary>
    internal static class ClientErrorReporter
    {
        private static readonly HttpClient HttpClient = HttpClientProvider.GetClient();

        public static async Task SendClientErrorAsync(string userId, string message)
        {
            try
            {
                // The message goes through SourcePathSanitizer before it is logged or sent.
                message = SourcePathSanitizer.Sanitize(message);

                // The anonymous type's property names become the JSON field names, so the server
                // receives userId, message, clientversion and source spelled exactly as here.
                var payload = new
                {
                    userId,
                    message,
                    clientversion = Const.VERSION,
                    source = ClientEnvironmentService.GetClientOperatingSystem()
                };

                // Only a shortened id and the message length reach the local log, never the
                // message text.
                LogHelper.Log(
                    $"[ClientErrorReporter] Sending client error. userId={LogSanitizer.ShortId(userId)}, source={payload.source}, messageLength={message.Length}");

                // The post is wrapped in HttpRetryHelper, and the response is disposed without its
                // status or body being read.
                using var response = await HttpRetryHelper.RunWithRetryAsync(
                    () => HttpClient.PostAsJsonAsync(
                        Const.REST_SERVER_URI + "/api/client-error",
                        payload),
                    3,
                    1000).ConfigureAwait(false);
            }
            catch
            {
                // Диагностика не должна ломать основной процесс клиента.
            }
        }

        public static async Task SendClientErrorWithLogAsync(string userId, string message, int logLinesCount = 60)
        {
            try
            {
                // The cancellation check scans the whole log tail, not message, so any recent
                // user-cancel entry suppresses the report.
                var tailLog = LogTailHelper.TryGetLastLogLines(logLinesCount);

                // Отмена пользователем не является ошибкой и на сервер не отправляется.
                if (!string.IsNullOrEmpty(tailLog) &&
                    tailLog.Contains("отменен пользователем", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                var fullMessage = message;

                if (!string.IsNullOrEmpty(tailLog))
                {
                    // With the default count of 60 the appended header reads "=== Last 60 log
                    // lines ===", followed by the tail on new lines; without a tail the message is
                    // sent unchanged.
                    fullMessage +=
                        $"{Environment.NewLine}=== Last {logLinesCount} log lines ==={Environment.NewLine}{tailLog}";
                }

                await SendClientErrorAsync(userId, fullMessage).ConfigureAwait(false);
            }
            catch
            {
                // ignore
            }
        }
    }
}
