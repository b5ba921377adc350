/*
 * Returns the text unchanged, or an empty string for null.
 */
namespace Melvalin.Avalonia.Services;

internal static class SessionHistoryMarkdownFormatter
{
    public static string PrepareText(string? text)
    {
        return text ?? string.Empty;
    }
}
