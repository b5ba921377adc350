/*
 * Runs an async operation up to maxAttempts times with a pause between attempts. A non-success
 * HTTP response counts as a failure, and ServerUriManager is asked to switch host after a
 * connection error or timeout.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Rest;

internal static class HttpRetryHelper
{
    /// <summary>
    /// With the defaults there are up to 3 attempts and 2 pauses of 1000 ms. Exception types other
    /// than the two caught below propagate at once. If maxAttempts is 0 or less, no attempt runs
    /// and InvalidOperationException is thrown.
    /// </summary>
    public static async Task<T> RunWithRetryAsync<T>(
        Func<Task<T>> action,
        int maxAttempts = 3,
        int delayMilliseconds = 1000)
    {
        if (action == null)
            throw new ArgumentNullException(nameof(action));

        Exception? lastException = null;

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                var result = await action().ConfigureAwait(false);

                // This applies only when T is HttpResponseMessage. A failing response is disposed
                // because the caller never receives it, and the status code travels on the
                // exception.
                if (result is HttpResponseMessage httpResponse && !httpResponse.IsSuccessStatusCode)
                {
                    var statusCode = httpResponse.StatusCode;
                    httpResponse.Dispose();
                    throw new HttpRequestException($"HTTP request returned status code {(int)statusCode} ({statusCode})", null, statusCode);
                }

                return result;
            }
            catch (HttpRequestException ex)
            {
                lastException = ex;
                LogHelper.Log($"[HTTP] Request attempt {attempt}/{maxAttempts} failed: {ex.Message}");

                // A host switch helps only if action reads the current host each time it is
                // invoked.
                if (ServerUriManager.IsConnectionOrTimeout(ex))
                    ServerUriManager.SwitchToNextHost("HTTP request exception", ex);
            }
            catch (TaskCanceledException ex)
            {
                lastException = ex;
                LogHelper.Log($"[HTTP] Request attempt {attempt}/{maxAttempts} timed out or was canceled: {ex.Message}");

                if (ServerUriManager.IsConnectionOrTimeout(ex))
                    ServerUriManager.SwitchToNextHost("HTTP request timeout", ex);
            }

            // There is no pause after the final attempt.
            if (attempt < maxAttempts)
                await Task.Delay(delayMilliseconds).ConfigureAwait(false);
        }

        // Throwing the stored exception replaces its stack trace with this throw site.
        throw lastException ?? new InvalidOperationException("HTTP request failed.");
    }
}
