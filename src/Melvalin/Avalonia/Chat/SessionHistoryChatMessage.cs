using System.Globalization;

namespace Melvalin.Avalonia.Chat;

/// <summary>
/// A system message "[SESSION_HISTORY]" or "[SESSION_HISTORY] 2024-01-31" is shown as a link that
/// opens the local session history, on that day when one is given.
/// </summary>
internal static class SessionHistoryChatMessage
{
    public const string Marker = "[SESSION_HISTORY]";

    public static bool TryParse(string? text, out DateOnly? sessionDate)
    {
        sessionDate = null;
        var value = text?.Trim() ?? string.Empty;
        if (!value.StartsWith(Marker, StringComparison.Ordinal))
        {
            return false;
        }

        var datePart = value[Marker.Length..].Trim();
        if (DateOnly.TryParseExact(datePart, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            sessionDate = date;
        }

        return datePart.Length == 0 || sessionDate.HasValue;
    }
}
