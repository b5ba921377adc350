using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace Melvalin.Avalonia.Chat;

/// <summary>
/// Shows light markdown (**bold**, *italic*, `code`) in a plain TextBlock. As in
/// LinkTextBlockHelper, the raw text is kept in Tag, since the content is shown through Inlines.
/// </summary>
internal static class MarkdownTextBlockFormatter
{
    /// <summary>
    /// Bold comes before italic so "**x**" is bold. Bold does not cross a line break. A single *
    /// makes italic only when no letter, digit or * is on its outer side and no space follows the
    /// opener, so "2*3*4" stays as typed.
    /// </summary>
    private static readonly Regex InlineRegex = new(
        @"\*\*(?<bold>.+?)\*\*|__(?<bold>.+?)__|`(?<code>[^`]+)`|(?<![\p{L}\p{N}*])\*(?<italic>[^*\s][^*]*?)\*(?![\p{L}\p{N}])",
        RegexOptions.Compiled);

    public static void SetText(TextBlock textBlock, string? text)
    {
        var raw = text ?? string.Empty;
        // Set before branching, so GetRawText returns the markdown in both paths.
        textBlock.Tag = raw;
        if (!InlineRegex.IsMatch(raw))
        {
            // Clears runs left from an earlier formatted text.
            textBlock.Inlines = null;
            textBlock.Text = raw;
            return;
        }

        var inlines = new InlineCollection();
        var position = 0;
        foreach (Match match in InlineRegex.Matches(raw))
        {
            if (match.Index > position)
            {
                inlines.Add(new Run(raw[position..match.Index]));
            }

            if (match.Groups["bold"].Success)
            {
                inlines.Add(new Run(match.Groups["bold"].Value) { FontWeight = FontWeight.Bold });
            }
            else if (match.Groups["code"].Success)
            {
                inlines.Add(new Run(match.Groups["code"].Value) { FontFamily = new FontFamily("Consolas, Menlo, DejaVu Sans Mono, monospace") });
            }
            else
            {
                inlines.Add(new Run(match.Groups["italic"].Value) { FontStyle = FontStyle.Italic });
            }

            position = match.Index + match.Length;
        }

        if (position < raw.Length)
        {
            inlines.Add(new Run(raw[position..]));
        }

        // Text is cleared so only the runs show.
        textBlock.Text = null;
        textBlock.Inlines = inlines;
    }

    public static string GetRawText(TextBlock textBlock)
    {
        // Falls back to Text for blocks not set through this class.
        return textBlock.Tag as string ?? textBlock.Text ?? string.Empty;
    }
}
