/*
 * Fills an Avalonia TextBlock with inline content in which links become clickable HyperlinkButtons
 * and the rest becomes Runs, optionally with whole lines in bold. SetTextWithLinks splits the text
 * on Markdown-style [label](target) links and passes the gaps to AddTextWithBareLinks. That method
 * splits them again on bare URLs, and both hand plain text to AddTextRuns. Only http, https and
 * the macOS system settings scheme become buttons; any other match stays as plain text. A click
 * opens the URI through the shell and logs failures via LogHelper.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;

namespace Melvalin.Avalonia.Services;

internal static class LinkTextBlockHelper
{
    /// <summary>
    /// The label may not contain ']' or line breaks, and the target may not contain ')' or
    /// whitespace, so a target with parentheses ends at its first ')'.
    /// </summary>
    private static readonly Regex MarkdownLinkRegex = new(
        @"\[([^\]\r\n]+)\]\(([^)\s]+)\)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex UrlRegex = new(
        @"\b(?:https?://|www\.|x-apple\.systempreferences:)[^\s<>()]+",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private const string MacSystemSettingsScheme = "x-apple.systempreferences";

    public static bool ContainsLink(string? text)
    {
        return !string.IsNullOrWhiteSpace(text) &&
               (MarkdownLinkRegex.IsMatch(text) || UrlRegex.IsMatch(text));
    }

    public static void SetTextWithLinks(TextBlock textBlock, string? text, bool useHandCursor = true, IReadOnlyCollection<string>? boldLines = null)
    {
        if (textBlock is null)
        {
            return;
        }

        // The raw text is kept in Tag, and Text is cleared before Inlines are assigned.
        textBlock.Tag = text ?? string.Empty;
        textBlock.Text = string.Empty;

        var value = text ?? string.Empty;
        var inlines = new InlineCollection();
        var boldLineSet = CreateBoldLineSet(boldLines);
        var offset = 0;
        foreach (Match match in MarkdownLinkRegex.Matches(value))
        {
            if (match.Index > offset)
            {
                AddTextWithBareLinks(inlines, value[offset..match.Index], textBlock.Foreground, textBlock.FontSize, useHandCursor, boldLineSet);
            }

            var label = match.Groups[1].Value;
            if (TryCreateLinkUri(match.Groups[2].Value, out var uri))
            {
                inlines.Add(CreateLinkButton(label, uri, textBlock.FontSize, useHandCursor));
            }
            else
            {
                AddTextRuns(inlines, match.Value, textBlock.Foreground, boldLineSet);
            }

            offset = match.Index + match.Length;
        }

        if (offset < value.Length)
        {
            AddTextWithBareLinks(inlines, value[offset..], textBlock.Foreground, textBlock.FontSize, useHandCursor, boldLineSet);
        }

        textBlock.Inlines = inlines;
    }

    private static void AddTextWithBareLinks(
        InlineCollection inlines,
        string text,
        IBrush? foreground,
        double fontSize,
        bool useHandCursor,
        IReadOnlySet<string>? boldLines)
    {
        var offset = 0;
        foreach (Match match in UrlRegex.Matches(text))
        {
            if (match.Index > offset)
            {
                AddTextRuns(inlines, text[offset..match.Index], foreground, boldLines);
            }

            var candidate = match.Value;
            var linkText = TrimTrailingUrlPunctuation(candidate, out var trailingText);
            if (TryCreateLinkUri(linkText, out var uri))
            {
                inlines.Add(CreateLinkButton(linkText, uri, fontSize, useHandCursor));
            }
            else
            {
                AddTextRuns(inlines, linkText, foreground, boldLines);
            }

            if (!string.IsNullOrEmpty(trailingText))
            {
                AddTextRuns(inlines, trailingText, foreground, boldLines);
            }

            offset = match.Index + match.Length;
        }

        if (offset < text.Length)
        {
            AddTextRuns(inlines, text[offset..], foreground, boldLines);
        }
    }

    /// <summary>
    /// A null result means "no bolding" to AddTextRuns; it is returned when no non-blank line is
    /// given, and kept lines are trimmed and compared case-sensitively.
    /// </summary>
    private static IReadOnlySet<string> CreateBoldLineSet(IReadOnlyCollection<string>? boldLines)
    {
        if (boldLines is null || boldLines.Count == 0)
        {
            return null!;
        }

        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in boldLines)
        {
            if (!string.IsNullOrWhiteSpace(line))
            {
                set.Add(line.Trim());
            }
        }

        return set.Count > 0 ? set : (IReadOnlySet<string>)null!;
    }

    private static void AddTextRuns(InlineCollection inlines, string text, IBrush? foreground, IReadOnlySet<string>? boldLines)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        if (boldLines is null)
        {
            inlines.Add(new Run(text) { Foreground = foreground });
            return;
        }

        // Each line piece becomes its own Run, bold when its trimmed text is in the set; only the
        // fragment between links is compared, so a line that also holds a link is matched by its
        // text before or after the link. E.g. "A\r\nB" yields "A", "\r\n", "B".
        var offset = 0;
        while (offset < text.Length)
        {
            var lineEnd = offset;
            while (lineEnd < text.Length && text[lineEnd] != '\r' && text[lineEnd] != '\n')
            {
                lineEnd++;
            }

            if (lineEnd > offset)
            {
                var lineText = text[offset..lineEnd];
                var run = new Run(lineText) { Foreground = foreground };
                if (boldLines.Contains(lineText.Trim()))
                {
                    run.FontWeight = FontWeight.Bold;
                }

                inlines.Add(run);
            }

            if (lineEnd == text.Length)
            {
                break;
            }

            var newlineEnd = lineEnd + 1;
            // "\r\n" counts as one break, and a lone '\r' or '\n' counts as one as well; each
            // break becomes a separate unbolded Run.
            if (text[lineEnd] == '\r' && newlineEnd < text.Length && text[newlineEnd] == '\n')
            {
                newlineEnd++;
            }

            inlines.Add(new Run(text[lineEnd..newlineEnd]) { Foreground = foreground });
            offset = newlineEnd;
        }
    }

    private static HyperlinkButton CreateLinkButton(string text, Uri uri, double fontSize, bool useHandCursor)
    {
        var settings = AppState.Config;
        // The link colour follows the configured theme's accent, with "Light" used when no theme
        // is set.
        var theme = ApplicationThemeService.GetPalette(settings.GetString("Theme", "Light"));
        var button = new HyperlinkButton
        {
            Content = new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                TextDecorations = TextDecorations.Underline,
                Foreground = ApplicationThemeService.CreateBrush(theme.Accent, "#000000")
            },
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Cursor = new Cursor(useHandCursor ? StandardCursorType.Hand : StandardCursorType.Arrow),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
        };

        button.Click += (_, e) =>
        {
            // Marked handled so the click does not also reach parent controls.
            e.Handled = true;
            OpenLink(uri);
        };

        return button;
    }

    private static string TrimTrailingUrlPunctuation(string value, out string trailingText)
    {
        var end = value.Length;
        while (end > 0 && IsTrailingUrlPunctuation(value[end - 1]))
        {
            end--;
        }

        trailingText = value[end..];
        return value[..end];
    }

    private static bool IsTrailingUrlPunctuation(char value)
    {
        return value is '.' or ',' or ':' or ';' or '!' or '?' or ')' or ']' or '}';
    }

    private static bool TryCreateLinkUri(string text, out Uri uri)
    {
        var normalized = text.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
            ? $"https://{text}"
            : text;

        return Uri.TryCreate(normalized, UriKind.Absolute, out uri!) &&
               (string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(uri.Scheme, MacSystemSettingsScheme, StringComparison.OrdinalIgnoreCase));
    }

    private static void OpenLink(Uri uri)
    {
        try
        {
            // UseShellExecute hands the URI to the operating system's default handler instead of
            // starting it as an executable.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            LogHelper.Log("Error opening link.", ex);
        }
    }
}
