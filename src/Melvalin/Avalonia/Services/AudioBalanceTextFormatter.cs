/*
 * Turns a balance in seconds into localized display text: hours and minutes padded to two digits
 * with translated unit suffixes, plus an optional label and a colon or space separator.
 * TryFormatParts returns the pieces that AudioBalanceUpdater lays out as separate runs. Format,
 * FormatRemaining and FormatError return whole strings. An hour count of exactly 999 makes the Try
 * methods return false and the string methods return an empty string.
 */
using ChatWindow.Localization;

namespace Melvalin.Avalonia.Services;

internal static class AudioBalanceTextFormatter
{
    public static string Format(long seconds, bool blinkSeparator = false, bool colonVisible = true)
    {
        if (!TryFormatParts(seconds, out BalanceParts parts))
        {
            return string.Empty;
        }

        // The separator is a colon only when blinkSeparator and colonVisible are both true; with
        // the defaults it is a space.
        string separator = blinkSeparator ? colonVisible ? ":" : " " : " ";
        return parts.Label + parts.Hours + separator + parts.Minutes;
    }

    public static string FormatRemaining(long seconds)
    {
        if (!TryFormatRemainingDuration(seconds, out string duration))
        {
            return string.Empty;
        }

        return WithLabel(TranslationManager.GetUiTranslation("audio_label"), duration);
    }

    public static bool TryFormatRemainingDuration(long seconds, out string duration)
    {
        // Negative balances are clamped to zero, so -30 formats as 00 hours and 00 minutes.
        long safeSeconds = Math.Max(0, seconds);
        long hours = safeSeconds / 3600;
        if (hours == 999)
        {
            duration = string.Empty;
            return false;
        }

        // Leftover seconds are dropped: 3725 seconds gives hours 1 and minutes 125/60 = 2.
        long minutes = (safeSeconds % 3600) / 60;
        duration = string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "{0:00}{1}. {2:00}{3}.",
            hours,
            TranslationManager.GetUiTranslation("hours_short"),
            minutes,
            TranslationManager.GetUiTranslation("minutes_short"));
        return true;
    }

    public static bool TryFormatParts(long seconds, out BalanceParts parts)
    {
        // Unlike TryFormatRemainingDuration, a negative count is not clamped before the division.
        long hours = seconds / 3600;
        if (hours == 999)
        {
            parts = default;
            return false;
        }

        long minutes = (seconds % 3600) / 60;
        parts = new BalanceParts(
            NormalizeLabel(TranslationManager.GetUiTranslation("audio_label")),
            $"{hours:00}{TranslationManager.GetUiTranslation("hours_short")}",
            $"{minutes:00}{TranslationManager.GetUiTranslation("minutes_short")}");
        return true;
    }

    public static string FormatError()
    {
        return WithLabel(TranslationManager.GetUiTranslation("audio_label"), TranslationManager.GetUiTranslation("balance_error"));
    }

    public static string WithLabel(string label, string value)
    {
        if (string.IsNullOrEmpty(label))
        {
            return value;
        }

        // A space is added only when the label has no trailing one, so "A" and "A " both give "A
        // value".
        return label.EndsWith(" ", StringComparison.Ordinal) ? label + value : label + " " + value;
    }

    private static string NormalizeLabel(string label)
    {
        if (string.IsNullOrEmpty(label))
        {
            return string.Empty;
        }

        // The trailing space keeps the label apart from the hours when Label + Hours is
        // concatenated.
        return label.EndsWith(" ", StringComparison.Ordinal) ? label : label + " ";
    }

    public readonly record struct BalanceParts(string Label, string Hours, string Minutes);
}
