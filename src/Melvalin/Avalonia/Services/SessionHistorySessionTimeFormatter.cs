/*
 * Works out a display timestamp for a session reference and formats it as dd.MM.yyyy HH:mm:ss.
 * GetTimestamp tries the session start text, then the end text, and falls back to midnight of the
 * reference date. A full date inside either text takes precedence over the reference date.
 */
using System.Globalization;

using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

internal static class SessionHistorySessionTimeFormatter
{
    private static readonly string[] DateTimeFormats =
    [
        "yyyy-MM-dd HH:mm:ss",
        "yyyy-MM-dd H:mm:ss",
        "yyyy-MM-dd'T'HH:mm:ss",
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK"
    ];

    private static readonly string[] TimeFormats =
    [
        "HH:mm:ss",
        "H:mm:ss"
    ];

    public static string Format(SessionHistorySessionReference reference)
    {
        ArgumentNullException.ThrowIfNull(reference);

        return GetTimestamp(reference)
            .ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
    }

    public static DateTime GetTimestamp(SessionHistorySessionReference reference)
    {
        ArgumentNullException.ThrowIfNull(reference);

        return TryParse(reference.Date, reference.Session.Start, out DateTime start)
            ? start
            : TryParse(reference.Date, reference.Session.End, out DateTime end)
                ? end
                : reference.Date.ToDateTime(TimeOnly.MinValue);
    }

    private static bool TryParse(DateOnly date, string value, out DateTime timestamp)
    {
        timestamp = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string trimmed = value.Trim();
        // Tries the full date-time patterns first, then the time-only patterns combined with the
        // reference date. For example, "9:05:00" gives that day at 09:05:00.
        if (DateTime.TryParseExact(
            trimmed,
            DateTimeFormats,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces,
            out timestamp))
        {
            return true;
        }

        if (TimeOnly.TryParseExact(
            trimmed,
            TimeFormats,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces,
            out TimeOnly time))
        {
            timestamp = date.ToDateTime(time);
            return true;
        }

        // This is a lenient fallback. NoCurrentDateDefault leaves a time-only result on the
        // minimum date, which is then replaced by the reference date.
        if (DateTime.TryParse(
            trimmed,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.NoCurrentDateDefault,
            out timestamp))
        {
            if (timestamp.Date == DateTime.MinValue.Date)
            {
                timestamp = date.ToDateTime(TimeOnly.FromDateTime(timestamp));
            }

            return true;
        }

        return false;
    }
}
