/*
 * Splits text into Markdown and fenced code segments, following CommonMark-style fence rules.
 * Parse walks the text line by line and collects lines into one buffer, which AddSegment flushes
 * whenever a fence opens or closes. The fence character and length recorded at the opening fence
 * decide which later line closes it. Whitespace-only segments are dropped, and an unclosed fence
 * turns the rest of the text into a code segment.
 */
using System.Text;

namespace Melvalin.Avalonia.Services;

internal readonly record struct SessionHistoryContentSegment(
    SessionHistoryContentKind Kind,
    string Text,
    string Language);

internal static class SessionHistoryContentParser
{
    public static IReadOnlyList<SessionHistoryContentSegment> Parse(string? source)
    {
        // Line breaks are unified so the text can be split. Lines are then rejoined with CRLF if
        // the source contained any CRLF, and with LF otherwise.
        string newline = source?.Contains("\r\n", StringComparison.Ordinal) == true ? "\r\n" : "\n";
        string[] lines = (source ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');
        List<SessionHistoryContentSegment> segments = [];
        StringBuilder buffer = new();
        string language = string.Empty;
        char fenceCharacter = '\0';
        int fenceLength = 0;
        bool insideCode = false;

        for (int index = 0; index < lines.Length; index++)
        {
            string line = lines[index];

            // Example: the lines "a", "```cs", "x", "```" yield Markdown "a" and then Code "x"
            // with language "cs", and the trailing empty buffer is dropped. Opening fences are not
            // looked for inside code, so a fence line there stays content unless it closes the
            // block.
            if (!insideCode && TryReadOpeningFence(line, out fenceCharacter, out fenceLength, out language))
            {
                AddSegment(segments, SessionHistoryContentKind.Markdown, buffer, string.Empty);
                insideCode = true;
                continue;
            }

            if (insideCode && IsClosingFence(line, fenceCharacter, fenceLength))
            {
                AddSegment(segments, SessionHistoryContentKind.Code, buffer, language);
                language = string.Empty;
                fenceCharacter = '\0';
                fenceLength = 0;
                insideCode = false;
                continue;
            }

            buffer.Append(line);
            if (index < lines.Length - 1)
            {
                buffer.Append(newline);
            }
        }

        AddSegment(
            segments,
            insideCode ? SessionHistoryContentKind.Code : SessionHistoryContentKind.Markdown,
            buffer,
            language);
        return segments;
    }

    private static void AddSegment(
        ICollection<SessionHistoryContentSegment> segments,
        SessionHistoryContentKind kind,
        StringBuilder buffer,
        string language)
    {
        // Only CR and LF are trimmed, so the leading indentation of the first code line survives.
        string text = buffer.ToString().Trim('\r', '\n');
        buffer.Clear();
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        segments.Add(new SessionHistoryContentSegment(kind, text, language));
    }

    private static bool TryReadOpeningFence(
        string line,
        out char fenceCharacter,
        out int fenceLength,
        out string language)
    {
        fenceCharacter = '\0';
        fenceLength = 0;
        language = string.Empty;

        int offset = CountLeadingSpaces(line);
        // An opening fence has at most three leading spaces, then a run of at least three
        // backticks or tildes. The trimmed rest of the line becomes the language.
        if (offset > 3 || offset >= line.Length || line[offset] is not ('`' or '~'))
        {
            return false;
        }

        fenceCharacter = line[offset];
        fenceLength = CountFenceCharacters(line, offset, fenceCharacter);
        if (fenceLength < 3)
        {
            return false;
        }

        string info = line[(offset + fenceLength)..].Trim();
        // A backtick fence whose info text contains a backtick is not treated as a fence.
        if (fenceCharacter == '`' && info.Contains('`'))
        {
            return false;
        }

        language = info;
        return true;
    }

    private static bool IsClosingFence(string line, char fenceCharacter, int openingFenceLength)
    {
        int offset = CountLeadingSpaces(line);
        if (offset > 3 || offset >= line.Length || line[offset] != fenceCharacter)
        {
            return false;
        }

        int length = CountFenceCharacters(line, offset, fenceCharacter);
        // A closing fence needs the same character, a run at least as long as the opener, and only
        // whitespace after it. For example, a "````" opener is not closed by "```".
        return length >= openingFenceLength && string.IsNullOrWhiteSpace(line[(offset + length)..]);
    }

    private static int CountLeadingSpaces(string line)
    {
        int offset = 0;
        while (offset < line.Length && line[offset] == ' ')
        {
            offset++;
        }

        return offset;
    }

    /// <summary>
    /// Returns the length of the run of fenceCharacter that starts at offset, for example 4 for "
    /// ````x" at offset 2.
    /// </summary>
    private static int CountFenceCharacters(string line, int offset, char fenceCharacter)
    {
        int length = offset;
        while (length < line.Length && line[length] == fenceCharacter)
        {
            length++;
        }

        return length - offset;
    }
}
