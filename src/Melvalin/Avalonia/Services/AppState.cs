using System.Collections.Concurrent;
using System.Diagnostics;
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// State shared by the whole running program: the signed-in user, the loaded settings and the
/// current session.
/// </summary>
internal static partial class AppState
{
    private static JsonConfigStore? _config;

    public static JsonConfigStore Config
    {
        get => _config ??= JsonConfigStore.Load();
        set => _config = value;
    }

    public static RuntimeConfiguration RuntimeConfig { get; set; } = null!;

    /// <summary>
    /// Rebuilds RuntimeConfig from the config file on disk and makes that file the current Config.
    /// </summary>
    public static RuntimeConfiguration ReloadRuntimeConfig()
    {
        Config = JsonConfigStore.Load();
        RuntimeConfig = RuntimeConfiguration.Load(Config);
        return RuntimeConfig;
    }

    public static string UserId { get; set; } = string.Empty;
    public static string NickName { get; set; } = string.Empty;
    public static string Email { get; set; } = string.Empty;
    public static bool IsAuthenticated => !string.IsNullOrWhiteSpace(UserId);
    public static bool VmDetected { get; set; }

    public static ApplicationMode ApplicationMode { get; set; } = ApplicationMode.CANDIDATE;

    /// <summary>
    /// 1 for the smart (full) answer mode, 0 for the fast one.
    /// </summary>
    public static int AiModel => RuntimeConfig?.AiResponseMode == AiResponseMode.SMART ? 1 : 0;

    public static bool SessionInProgress { get; set; }
    public static string SessionId { get; set; } = string.Empty;
    public static bool TeleprompterInProgress { get; set; }
    public static Stopwatch Stopwatch { get; } = new();

    public static IMultiShotRequestState? ScreenShotService { get; set; }
    public static CancellationTokenSource? ShotAnswerCts { get; set; }
    public static bool ScreenShotBySelection { get; set; }
    public static bool ScreenShotByPlugin { get; set; }
    public static bool ScreenShotCodeReview { get; set; }
    public static byte[]? LastScreenShotBytes { get; set; }
    public static List<byte[]> LastScreenShotBytesBatch { get; } = [];

    /// <summary>
    /// Messages raised before the chat exists; the main window shows them once it is ready.
    /// </summary>
    public static ConcurrentQueue<(string text, SystemMessageType type)> PendingSystemMessages { get; } = new();
}
