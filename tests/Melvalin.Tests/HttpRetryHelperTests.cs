using System.Net;
using System.Net.Sockets;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;

namespace Melvalin.Tests;

[Collection("UserData")]
public sealed class HttpRetryHelperTests
{
    [Fact]
    public async Task UnreachableHostFailsOverToTheNextHost()
    {
        var liveHost = "http://127.0.0.1:" + FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add(liveHost + "/");
        listener.Start();
        var serving = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.StatusCode = 200;
            context.Response.Close();
        });

        var deadHost = "http://127.0.0.1:" + FreePort();
        ServerUriManager.SetCurrentHost(liveHost);
        // The dead host is set last, so it is current; the retry has to move back to the live one.
        ServerUriManager.SetCurrentHost(deadHost);

        using var client = new HttpClient();
        using var response = await HttpRetryHelper.RunWithRetryAsync(
            () => client.GetAsync(ServerUriManager.RestServerUri + "/ping"), 3, 10);

        // The listener serves exactly one request, the successful one.
        await serving;
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(liveHost, ServerUriManager.RestServerUri);
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is released again before use.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
