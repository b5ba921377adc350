/*
 * Reads transcript text files into a history of sessions ordered by date. ReadAsync loads each
 * distinct .txt path, and ParseSessionBlocks cuts the normalized text into blocks at session-start
 * marker lines. ParseEntries then splits each block body into speaker entries at role-prefixed
 * lines, and screenshot lines become entries of their own. Each block is filed under a date taken
 * from its start marker, end marker, body or file name, tried in that order. The SortedDictionary
 * yields days in ascending order, and sessions keep their reading order within a day.
 */
using System.Text;
using System.Text.RegularExpressions;

using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

internal static partial class SessionHistoryReader
{
    public static async Task<SessionHistoryDocument> ReadAsync(
        IEnumerable<string> filePaths,
        CancellationToken cancellationToken = default)
    {
        SortedDictionary<DateOnly, List<SessionHistorySession>> sessionsByDate = [];
        // Paths are deduplicated ignoring case, and missing or non-.txt files are skipped.
        foreach (string filePath in filePaths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!File.Exists(filePath) || !string.Equals(Path.GetExtension(filePath), ".txt", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string source = await File.ReadAllTextAsync(filePath, System.Text.Encoding.UTF8, cancellationToken)
                .ConfigureAwait(false);
            DateOnly? fileDate = ExtractDate(Path.GetFileNameWithoutExtension(filePath));
            foreach (SessionBlock block in ParseSessionBlocks(source))
            {
                DateOnly? date = ExtractDate(block.Start)
                    ?? ExtractDate(block.End)
                    ?? ExtractDate(block.Body)
                    ?? fileDate;
                // Blocks with no date found anywhere, including the file name, are dropped.
                if (date is null)
                {
                    continue;
                }

                List<SessionHistoryEntry> entries = ParseEntries(block.Body);
                // A block is kept if it has entries or either marker, even when its body is empty.
                if (entries.Count == 0 && string.IsNullOrWhiteSpace(block.Start) && string.IsNullOrWhiteSpace(block.End))
                {
                    continue;
                }

                if (!sessionsByDate.TryGetValue(date.Value, out List<SessionHistorySession>? sessions))
                {
                    sessions = [];
                    sessionsByDate[date.Value] = sessions;
                }

                sessions.Add(new SessionHistorySession(block.Start, block.End, entries));
            }
        }

        return new SessionHistoryDocument(sessionsByDate
            .Select(pair => new SessionHistoryDay(pair.Key, pair.Value))
            .ToList());
    }

    private static List<SessionBlock> ParseSessionBlocks(string content)
    {
        List<SessionBlock> blocks = [];
        List<string> body = [];
        string start = string.Empty;
        string end = string.Empty;

        // Flushes the collected lines as one block unless start, end and body are all empty, then
        // resets the state for the next block.
        void AddBlock()
        {
            string trimmedBody = string.Join('\n', body).Trim();
            if (!string.IsNullOrWhiteSpace(start) || !string.IsNullOrWhiteSpace(end) || trimmedBody.Length > 0)
            {
                blocks.Add(new SessionBlock(start.Trim(), end.Trim(), trimmedBody));
            }

            start = string.Empty;
            end = string.Empty;
            body.Clear();
        }

        foreach (string rawLine in NormalizeText(content).Split('\n'))
        {
            Match startMatch = SessionStartRegex().Match(rawLine);
            if (startMatch.Success)
            {
                // Only a start marker ends a block, so lines after an end marker stay in the same
                // body until the next start. Text before the first start marker becomes a block
                // with an empty start.
                AddBlock();
                start = startMatch.Groups["value"].Value;
                continue;
            }

            Match endMatch = SessionEndRegex().Match(rawLine);
            if (endMatch.Success)
            {
                // A repeated end marker overwrites the earlier value.
                end = endMatch.Groups["value"].Value;
                continue;
            }

            body.Add(rawLine);
        }

        AddBlock();
        return blocks;
    }

    private static List<SessionHistoryEntry> ParseEntries(string body)
    {
        List<SessionHistoryEntry> entries = [];
        StringBuilder currentText = new();
        SessionHistorySpeaker currentSpeaker = SessionHistorySpeaker.None;

        // Adds the collected text under the current speaker if it is non-empty, then resets the
        // speaker to None. As a result, unprefixed lines after a screenshot form an entry with no
        // speaker.
        void AddTextEntry()
        {
            string value = currentText.ToString().Trim();
            if (value.Length > 0)
            {
                entries.Add(new SessionHistoryEntry(currentSpeaker, value, null));
            }

            currentSpeaker = SessionHistorySpeaker.None;
            currentText.Clear();
        }

        foreach (string line in NormalizeText(body).Split('\n'))
        {
            // A line giving a stored screenshot path becomes a separate entry with empty text.
            // Other reference lines only end the current entry and are not kept.
            if (SessionScreenshotReference.TryGetStoredScreenshotPath(line, out string screenshotPath))
            {
                AddTextEntry();
                entries.Add(new SessionHistoryEntry(
                    SessionHistorySpeaker.None,
                    string.Empty,
                    screenshotPath));
                continue;
            }

            if (SessionScreenshotReference.ContainsReferences(line))
            {
                AddTextEntry();
                continue;
            }

            Match roleMatch = RoleLineRegex().Match(line);
            if (roleMatch.Success)
            {
                AddTextEntry();
                currentSpeaker = ParseSpeaker(roleMatch.Groups["role"].Value);
                currentText.Append(roleMatch.Groups["text"].Value);
                continue;
            }

            // Continuation lines are joined with Environment.NewLine through AppendLine, not with
            // the LF used for splitting.
            if (currentText.Length > 0)
            {
                currentText.AppendLine();
            }

            currentText.Append(line);
        }

        AddTextEntry();
        return entries;
    }

    private static SessionHistorySpeaker ParseSpeaker(string role)
    {
        // Each role has two spellings mapped to one speaker. Lowering the case matches the
        // case-insensitive role regex.
        return role.ToLowerInvariant() switch
        {
            "человек" or "human" => SessionHistorySpeaker.Human,
            "ии" or "ai" => SessionHistorySpeaker.Ai,
            "интервьюер" or "interviewer" => SessionHistorySpeaker.Interviewer,
            "кандидат" or "candidate" => SessionHistorySpeaker.Candidate,
            "перевод" or "translation" => SessionHistorySpeaker.Translation,
            "system" => SessionHistorySpeaker.System,
            _ => SessionHistorySpeaker.None
        };
    }

    private static DateOnly? ExtractDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Only the first yyyy-MM-dd run is tried. If it is not a real date, for example month 13,
        // null is returned without looking further.
        Match match = IsoDateRegex().Match(text);
        return match.Success && DateOnly.TryParseExact(
            match.Value,
            "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out DateOnly date)
            ? date
            : null;
    }

    private static string NormalizeText(string? text)
    {
        // Strips a leading BOM and turns CR, CRLF and Unicode line or paragraph separators into
        // LF. It also turns non-breaking spaces into spaces and removes zero-width characters, so
        // the anchored marker and role regexes see plain lines.
        return (text ?? string.Empty)
            .TrimStart('\uFEFF')
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Replace('\u2028', '\n')
            .Replace('\u2029', '\n')
            .Replace('\u00A0', ' ')
            .Replace("\u200B", string.Empty, StringComparison.Ordinal)
            .Replace("\u200C", string.Empty, StringComparison.Ordinal)
            .Replace("\u200D", string.Empty, StringComparison.Ordinal)
            .Replace("\u2060", string.Empty, StringComparison.Ordinal);
    }

    private sealed record SessionBlock(string Start, string End, string Body);

    [GeneratedRegex(@"^\s*Старт\s+сессии:\s*(?<value>.+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex SessionStartRegex();

    [GeneratedRegex(@"^\s*Окончание\s+сессии:\s*(?<value>.+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex SessionEndRegex();

    /// <summary>
    /// A role line may start with an optional date and time stamp. The text after the colon is
    /// optional, so a bare "AI:" starts an entry that is kept only if later lines add text.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:\d{4}-\d{2}-\d{2}\s+\d{2}:\d{2}:\d{2}\s+)?(?<role>Человек|ИИ|Интервьюер|Кандидат|Перевод|Human|AI|Interviewer|Candidate|Translation|System):(?:\s*(?<text>.*))?$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex RoleLineRegex();

    [GeneratedRegex(@"\d{4}-\d{2}-\d{2}", RegexOptions.CultureInvariant)]
    private static partial Regex IsoDateRegex();
}
