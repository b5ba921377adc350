using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using LiveMarkdown.Avalonia;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Chat;

/// <summary>
/// A chat bubble body rendered by LiveMarkdown.Avalonia, formulas included. Streaming updates
/// that only extend the previous text are appended; any other change re-renders the whole text.
/// </summary>
internal sealed class MarkdownChatMessageView : Border
{
    private static readonly Regex AdvancedMarkdownRegex = new(
        @"```|~~~|\$\$|\\\[|\\\(|^\s{0,3}#{1,6}\s|^\s{0,3}>\s|^\s*[-*+]\s+\S|^\s*\d+[.)]\s+\S|^\s*\|.*\|\s*$",
        RegexOptions.Compiled | RegexOptions.Multiline);

    private static readonly string[] FontSizeKeys = ["FontSizeS", "FontSizeM", "FontSizeL", "FontSizeXl", "FontSize2Xl", "FontSize3Xl"];

    private readonly MarkdownRenderer _renderer;
    private readonly ObservableStringBuilder _markdown = new();

    static MarkdownChatMessageView()
    {
        // Math nodes must be registered before the first renderer parses anything; \( \) and
        // \[ \] need the extended math parser as well.
        MarkdownRenderer.ConfigurePipeline += pipeline => pipeline.UseExtendedMathematics();
        MarkdownNode.Edit(builder => builder
            .Register<MathInlineNode>()
            .Register<MathBlockNode>());
    }

    public MarkdownChatMessageView(string markdown, IBrush foreground, double fontSize, string? fontFamily = null)
    {
        HorizontalAlignment = HorizontalAlignment.Stretch;
        _renderer = new MarkdownRenderer
        {
            MarkdownBuilder = _markdown,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        Child = _renderer;
        Update(markdown, foreground, fontSize, fontFamily);
    }

    public string RawText { get; private set; } = string.Empty;

    public void Update(string markdown, IBrush foreground, double fontSize, string? fontFamily = null)
    {
        TextElement.SetForeground(_renderer, foreground);
        UpdateFontSize(fontSize);
        if (fontFamily is not null)
        {
            UpdateFontFamily(fontFamily);
        }

        var text = markdown ?? string.Empty;
        if (text.Length >= RawText.Length && text.StartsWith(RawText, StringComparison.Ordinal))
        {
            if (text.Length > RawText.Length)
            {
                _markdown.Append(text[RawText.Length..]);
            }
        }
        else
        {
            _markdown.Clear();
            _markdown.Append(text);
        }

        RawText = text;
    }

    public void UpdateFontSize(double fontSize)
    {
        TextElement.SetFontSize(_renderer, fontSize);
        // The renderer's styles size text by these resources, so the chat font size scales them:
        // the body text takes it, headings keep their ratio to the library's default body size.
        if (global::Avalonia.Application.Current?.TryFindResource("FontSizeM", out var medium) != true || medium is not double defaultSize)
        {
            return;
        }

        foreach (var key in FontSizeKeys)
        {
            if (global::Avalonia.Application.Current.TryFindResource(key, out var value) && value is double size)
            {
                _renderer.Resources[key] = size * fontSize / defaultSize;
            }
        }
    }

    public void UpdateFontFamily(string fontFamily)
    {
        TextElement.SetFontFamily(_renderer, ApplicationFontFamilySettings.Create(fontFamily));
    }

    /// <summary>
    /// A formula block as display math: "x^2" becomes "$$\nx^2\n$$".
    /// </summary>
    public static string CreateMathBlockMarkdown(string code)
    {
        var formula = (code ?? string.Empty).Trim();
        return "$$\n" + formula + "\n$$";
    }

    /// <summary>
    /// True when the text uses markdown that a plain TextBlock cannot show: fences, formulas,
    /// headings, quotes, lists or tables. Bold, italic and links stay with the plain TextBlock.
    /// </summary>
    public static bool ShouldUseAdvancedRenderer(string? text)
    {
        return !string.IsNullOrWhiteSpace(text) && AdvancedMarkdownRegex.IsMatch(text);
    }
}
