/*
 * Turns a message's text into a vertical stack of views, one per segment that
 * SessionHistoryContentParser produces after the markdown formatter has prepared the text.
 * Markdown segments become chat markdown views. Other segments are routed by language to a diagram
 * view, a math block or a syntax-highlighted code view. UpdateFontSize later walks the children
 * and resizes each view type this class creates.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System.Linq;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

internal sealed class SessionHistoryRichContentView : StackPanel
{
    public SessionHistoryRichContentView(string text, IBrush foreground, double fontSize = 14, ApplicationThemePalette? themePalette = null)
    {
        CurrentFontSize = fontSize;
        Spacing = 10;
        HorizontalAlignment = HorizontalAlignment.Stretch;

        IReadOnlyList<SessionHistoryContentSegment> segments = SessionHistoryContentParser.Parse(
            SessionHistoryMarkdownFormatter.PrepareText(text));
        ApplicationThemePalette palette = themePalette ?? SessionHistoryThemeService.ResolveConfiguredPalette();

        foreach (SessionHistoryContentSegment segment in segments)
        {
            Children.Add(CreateSegmentView(segment, foreground, fontSize, palette));
        }
    }

    internal double CurrentFontSize { get; private set; }

    public void UpdateFontSize(double fontSize)
    {
        CurrentFontSize = fontSize;

        foreach (Control child in Children)
        {
            // Children of any other type keep their original size.
            switch (child)
            {
                case MarkdownChatMessageView markdown:
                    markdown.UpdateFontSize(fontSize);
                    break;
                case CodeBlockView code:
                    code.UpdateFontSize(fontSize);
                    break;
                case UmlDiagramBlockView diagram:
                    diagram.UpdateFontSize(fontSize);
                    break;
            }
        }

        InvalidateMeasure();
    }

    private static Control CreateSegmentView(
        SessionHistoryContentSegment segment,
        IBrush foreground,
        double fontSize,
        ApplicationThemePalette themePalette)
    {
        if (segment.Kind == SessionHistoryContentKind.Markdown)
        {
            return new MarkdownChatMessageView(segment.Text, foreground, fontSize);
        }

        string language = ResolveLanguage(segment);
        // The runtime setting takes precedence; the stored config value is read only when no
        // runtime config exists, and it defaults to 0.
        int syntaxHighlightTheme = AppState.RuntimeConfig?.CodeColorTheme
                                   ?? AppState.Config.GetInt("CodeColorTheme", 0);

        // Diagram detection runs before the math check, so a block that looks like a diagram is
        // never rendered as math or plain code.
        if (IsDiagram(segment.Text, language, out var diagramLanguage))
        {
            return new UmlDiagramBlockView(segment.Text, diagramLanguage, fontSize, syntaxHighlightTheme, themePalette);
        }

        if (CodeBlockParser.IsMathLanguage(language))
        {
            // Math segments are rewritten into a markdown math block and reuse the markdown view,
            // so they also pick up font changes through the MarkdownChatMessageView case.
            return new MarkdownChatMessageView(
                MarkdownChatMessageView.CreateMathBlockMarkdown(segment.Text),
                foreground,
                fontSize);
        }

        return new CodeBlockView(
            segment.Text,
            language,
            fontSize,
            syntaxHighlightTheme);
    }

    private static string ResolveLanguage(SessionHistoryContentSegment segment)
    {
        return CodeBlockParser.NormalizeLanguage(segment.Language, null);
    }

    private static bool IsDiagram(string source, string language, out string diagramLanguage)
    {
        // Starts from the normalized language, so a declared diagram language passes through
        // unchanged.
        diagramLanguage = language;
        if (CodeBlockParser.IsDiagramLanguage(language))
        {
            return true;
        }

        // Both CRLF and lone CR are turned into LF, then the first non-blank trimmed line is
        // taken. An empty or whitespace-only source yields an empty string, which matches nothing
        // below. For example, a blank line followed by '  graph TD' yields 'graph TD', which is
        // then detected as Mermaid.
        string firstLine = source
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n')
            .Select(line => line.Trim())
            .FirstOrDefault(line => line.Length > 0) ?? string.Empty;

        if (firstLine.StartsWith("@startuml", StringComparison.OrdinalIgnoreCase))
        {
            diagramLanguage = "PlantUML";
            return true;
        }

        // A line starting with "graph" counts only when a space follows or the line is exactly
        // "graph", so a first line such as "graphql" is not taken for Mermaid.
        if (firstLine.StartsWith("flowchart", StringComparison.OrdinalIgnoreCase)
            || firstLine.StartsWith("graph ", StringComparison.OrdinalIgnoreCase)
            || firstLine.Equals("graph", StringComparison.OrdinalIgnoreCase)
            || firstLine.StartsWith("sequenceDiagram", StringComparison.OrdinalIgnoreCase)
            || firstLine.StartsWith("classDiagram", StringComparison.OrdinalIgnoreCase))
        {
            diagramLanguage = "Mermaid";
            return true;
        }

        return false;
    }
}
