using System.Net.Http;
using System.Net.Sockets;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Holds the REST hosts and the current one. A host made current that is not in the list goes to
/// its front, so the default hosts stay behind it as failover.
/// </summary>
internal static class ServerUriManager
{
    private static readonly object Sync = new();
    private static readonly List<string> Hosts = ["https://api.melvalin.com", "https://api1.melvalin.com"];
    private static int _currentIndex;

    public static string RestServerUri
    {
        get
        {
            lock (Sync)
                return Hosts[_currentIndex];
        }
    }

    public static int HostsCount
    {
        get
        {
            lock (Sync)
                return Hosts.Count;
        }
    }

    public static void SetCurrentHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
            return;

        var value = host.Trim().TrimEnd('/');
        lock (Sync)
        {
            var index = Hosts.FindIndex(h => string.Equals(h, value, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                Hosts.Insert(0, value);
                index = 0;
            }

            _currentIndex = index;
        }

        LogHelper.Log($"[ServerUri] Current host: {value}");
    }

    /// <summary>
    /// Moves to the next host in the list, wrapping around; false when there is no other host.
    /// </summary>
    public static bool SwitchToNextHost(string reason, Exception? exception = null)
    {
        string previous;
        string next;
        lock (Sync)
        {
            if (Hosts.Count < 2)
                return false;

            previous = Hosts[_currentIndex];
            _currentIndex = (_currentIndex + 1) % Hosts.Count;
            next = Hosts[_currentIndex];
        }

        LogHelper.Log($"[ServerUri] Switching host {previous} -> {next}. Reason: {reason}" +
                      (exception == null ? string.Empty : $" ({exception.Message})"));
        return true;
    }

    /// <summary>
    /// True when no response came back: the connection failed or the request timed out. An HTTP
    /// error status is not a connection failure.
    /// </summary>
    public static bool IsConnectionOrTimeout(Exception exception)
    {
        return exception switch
        {
            HttpRequestException { StatusCode: not null } => false,
            HttpRequestException => true,
            TaskCanceledException { InnerException: TimeoutException } => true,
            TimeoutException or SocketException => true,
            _ => false
        };
    }
}
