/*
 * Supplies HttpClient instances that all share one handler, whose certificate callback accepts
 * only certificates with no SSL policy errors.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Melvalin.Avalonia.Rest;

internal static class HttpClientProvider
{
    /// <summary>
    /// This field must stay above SharedClient. Static fields initialize in text order, so
    /// otherwise CreateClient would receive a null handler.
    /// </summary>
    private static readonly HttpClientHandler SharedHandler = new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = ValidateServerCertificate
    };

    private static readonly HttpClient SharedClient = CreateClient(System.TimeSpan.FromSeconds(180));

    public static HttpClient GetClient()
    {
        return SharedClient;
    }

    public static HttpClient CreateClient(System.TimeSpan? timeout = null)
    {
        // Passing false means disposing this client leaves the shared handler open for the other
        // clients.
        var client = new HttpClient(SharedHandler, false);

        if (timeout.HasValue)
            client.Timeout = timeout.Value;

        return client;
    }

    private static bool ValidateServerCertificate(
        HttpRequestMessage message,
        X509Certificate2? certificate,
        X509Chain? chain,
        SslPolicyErrors errors)
    {
        return errors == SslPolicyErrors.None;
    }
}
