using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia;

internal static class Const
{
    public const string APP_NAME = "Melvalin";
    public const string VERSION = "1.0.0";

    /// <summary>
    /// The host changes at run time (failover, user data server), so this always reads the current one.
    /// </summary>
    public static string REST_SERVER_URI => ServerUriManager.RestServerUri;

    public const string REQUEST_ANSWER_PREFIX = "Генерация ответа";
    public const string REQUEST_ANSWER_PLACEHOLDER = "Генерация ответа...";
    public const string REQUEST_ANSWER_THINKING_PLACEHOLDER = "Генерация ответа (модель думает)...";
    public const string REQUEST_SHOT_PLACEHOLDER = "Обработка скриншота...";
    public const string REQUEST_NO_QUESTION = "[NO_QUESTION]";
    public const string CONTEXT_CLEARED_MESSAGE = "Контекст очищен.";
    public const string PREFIX_ANSWER_ERROR = "[ANSWER_ERROR]";
}
