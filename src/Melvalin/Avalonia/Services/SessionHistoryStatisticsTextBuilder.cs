/*
 * Rebuilds a plain-text transcript for one day. Each session gets its start and end marker lines,
 * then its text entries with role prefixes, and sessions are separated by a blank line. The labels
 * and role names are the ones SessionHistoryReader's regexes recognize.
 */
using System.Text;

using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

internal static class SessionHistoryStatisticsTextBuilder
{
    public static string Build(SessionHistoryDay day)
    {
        ArgumentNullException.ThrowIfNull(day);
        StringBuilder result = new();

        foreach (SessionHistorySession session in day.Sessions)
        {
            AppendLine(result, "Старт сессии", session.Start);
            AppendLine(result, "Окончание сессии", session.End);
            foreach (SessionHistoryEntry entry in session.Entries)
            {
                // Screenshot entries are skipped, as are entries left empty after their reference
                // lines are removed.
                if (entry.IsScreenshot || string.IsNullOrWhiteSpace(entry.Text))
                {
                    continue;
                }

                string text = SessionScreenshotReference.RemoveReferenceLines(entry.Text).Trim();
                if (text.Length == 0)
                {
                    continue;
                }

                string roleName = GetRoleName(entry.Speaker);
                // Entries with no known speaker are written without a prefix.
                if (roleName.Length > 0)
                {
                    result.Append(roleName).Append(": ");
                }

                result.AppendLine(text);
            }

            result.AppendLine();
        }

        // Trimming drops the blank line after the last session.
        return result.ToString().Trim();
    }

    private static void AppendLine(StringBuilder result, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            result.Append(label).Append(": ").AppendLine(value.Trim());
        }
    }

    private static string GetRoleName(SessionHistorySpeaker speaker)
    {
        return speaker switch
        {
            SessionHistorySpeaker.Human => "Человек",
            SessionHistorySpeaker.Ai => "ИИ",
            SessionHistorySpeaker.Interviewer => "Интервьюер",
            SessionHistorySpeaker.Candidate => "Кандидат",
            SessionHistorySpeaker.Translation => "Перевод",
            SessionHistorySpeaker.System => "System",
            _ => string.Empty
        };
    }
}
