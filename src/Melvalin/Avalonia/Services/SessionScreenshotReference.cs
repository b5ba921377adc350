using System.Text.RegularExpressions;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// A screenshot in a chat history file is written as a Markdown image line pointing at the local
/// file: ![screenshot](path).
/// </summary>
internal static partial class SessionScreenshotReference
{
    public static string CreateLocalMarkdown(string? path) => $"![screenshot]({path})";

    public static bool ContainsReferences(string? text) => !string.IsNullOrEmpty(text) && ReferenceRegex().IsMatch(text);

    /// <summary>
    /// True when the line refers to a screenshot file that still exists.
    /// </summary>
    public static bool TryGetStoredScreenshotPath(string? line, out string path)
    {
        var match = string.IsNullOrEmpty(line) ? Match.Empty : ReferenceRegex().Match(line);
        path = match.Success ? match.Groups["path"].Value.Trim() : string.Empty;
        return path.Length > 0 && File.Exists(path);
    }

    public static string RemoveReferenceLines(string? text)
    {
        var lines = (text ?? string.Empty).Split('\n');
        return string.Join('\n', lines.Where(line => !ReferenceRegex().IsMatch(line)));
    }

    [GeneratedRegex(@"!\[screenshot\]\((?<path>[^)\r\n]*)\)", RegexOptions.CultureInvariant)]
    private static partial Regex ReferenceRegex();
}
