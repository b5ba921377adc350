using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Rendering;

namespace Melvalin.Avalonia.Chat;

/// <summary>
/// A read-only code block: a header with the language over an AvaloniaEdit editor whose
/// highlighting colours come from the selected CodeThemePalette.
/// </summary>
internal sealed class CodeBlockView : Border
{
    /// <summary>
    /// Keys are fence tags, compared without case; values must equal a definition name in
    /// HighlightingManager. Tags with no definition of their own borrow a near one: ts uses
    /// JavaScript, go and rust use C++, kotlin uses Java.
    /// </summary>
    private static readonly Dictionary<string, string> HighlightingAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cs"] = "C#",
        ["csharp"] = "C#",
        ["c#"] = "C#",
        ["js"] = "JavaScript",
        ["javascript"] = "JavaScript",
        ["ts"] = "JavaScript",
        ["typescript"] = "JavaScript",
        ["jsx"] = "JavaScript",
        ["tsx"] = "JavaScript",
        ["py"] = "Python",
        ["python"] = "Python",
        ["java"] = "Java",
        ["kotlin"] = "Java",
        ["c"] = "C++",
        ["cpp"] = "C++",
        ["c++"] = "C++",
        ["h"] = "C++",
        ["go"] = "C++",
        ["rust"] = "C++",
        ["sql"] = "TSQL",
        ["tsql"] = "TSQL",
        ["json"] = "Json",
        ["xml"] = "XML",
        ["xaml"] = "XML",
        ["axaml"] = "XML",
        ["html"] = "HTML",
        ["css"] = "CSS",
        ["php"] = "PHP",
        ["ps1"] = "PowerShell",
        ["powershell"] = "PowerShell",
        ["md"] = "MarkDown",
        ["markdown"] = "MarkDown",
        ["vb"] = "VB",
        ["tex"] = "TeX",
        ["diff"] = "Patch",
        ["patch"] = "Patch",
    };

    private readonly Border _headerBorder;
    private readonly TextBlock _header;
    private readonly TextEditor _editor;
    private int _themeIndex;
    private string _language = string.Empty;

    public CodeBlockView(string text, string? language, double fontSize, int themeIndex)
    {
        // The header is 2 points smaller than the code but never under 9: 14 gives 12, 10 gives 9.
        _header = new TextBlock
        {
            Margin = new Thickness(8, 3, 8, 3),
            FontSize = Math.Max(9, fontSize - 2),
        };
        // Vertical scrolling is off so the block is as tall as its code and the chat scrolls
        // instead; lines do not wrap, so wide code scrolls sideways.
        _editor = new TextEditor
        {
            IsReadOnly = true,
            ShowLineNumbers = false,
            WordWrap = false,
            FontFamily = new FontFamily("Cascadia Mono, Consolas, Menlo, DejaVu Sans Mono, monospace"),
            FontSize = fontSize,
            Padding = new Thickness(8, 4, 8, 6),
            HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Background = Brushes.Transparent,
        };

        _headerBorder = new Border { Child = _header };
        var layout = new DockPanel();
        // Header docked on top; the editor, added last, fills the rest.
        DockPanel.SetDock(_headerBorder, Dock.Top);
        layout.Children.Add(_headerBorder);
        layout.Children.Add(_editor);

        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(4);
        ClipToBounds = true;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        Child = layout;
        Update(text, language, themeIndex);
    }

    public string RawText { get; private set; } = string.Empty;

    public void Update(string text, string? language, int themeIndex)
    {
        // Null text is kept as empty.
        RawText = text ?? string.Empty;
        var content = CodeBlockParser.Parse(RawText, language);
        // Assigned only when it differs, so repeated updates with the same code leave the document
        // alone.
        if (_editor.Text != content.Code)
        {
            _editor.Text = content.Code;
        }

        // The theme is rebuilt only when the language or theme changes, or when no transformer is
        // present yet. With no definition for the language and nothing else in the list, the count
        // stays zero, so every update reapplies the palette.
        if (!string.Equals(_language, content.Language, StringComparison.Ordinal) || themeIndex != _themeIndex || _editor.TextArea.TextView.LineTransformers.Count == 0)
        {
            _language = content.Language;
            _header.Text = content.Language;
            UpdateTheme(themeIndex);
        }
    }

    public void UpdateFontSize(double fontSize)
    {
        _editor.FontSize = fontSize;
        _header.FontSize = Math.Max(9, fontSize - 2);
    }

    public void UpdateTheme(int themeIndex)
    {
        _themeIndex = themeIndex;
        var palette = CodeThemePalette.Get(themeIndex);
        Background = palette.Background;
        BorderBrush = palette.Border;
        _headerBorder.Background = palette.HeaderBackground;
        _header.Foreground = palette.HeaderForeground;
        _editor.Foreground = palette.Text;

        var transformers = _editor.TextArea.TextView.LineTransformers;
        // Walks backwards so RemoveAt does not shift entries not yet checked; only this view's own
        // colorizers are removed.
        for (var i = transformers.Count - 1; i >= 0; i--)
        {
            if (transformers[i] is PaletteHighlightingColorizer)
            {
                transformers.RemoveAt(i);
            }
        }

        // Uses _language, so Update must store the new language before calling this.
        var definition = FindHighlighting(_language);
        if (definition is not null)
        {
            transformers.Add(new PaletteHighlightingColorizer(definition, palette));
        }
    }

    private static IHighlightingDefinition? FindHighlighting(string language)
    {
        if (string.IsNullOrWhiteSpace(language))
        {
            return null;
        }

        // A tag without an alias is tried as a definition name itself; when none matches, the
        // block shows plain text in palette.Text.
        var name = HighlightingAliases.TryGetValue(language.Trim(), out var alias) ? alias : language.Trim();
        return HighlightingManager.Instance.HighlightingDefinitions
            .FirstOrDefault(definition => string.Equals(definition.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Highlights with the language's rules but takes each colour from the palette by the rule's
    /// colour name, so every language follows the chosen theme.
    /// </summary>
    private sealed class PaletteHighlightingColorizer : HighlightingColorizer
    {
        private readonly CodeThemePalette _palette;

        public PaletteHighlightingColorizer(IHighlightingDefinition definition, CodeThemePalette palette)
            : base(definition)
        {
            _palette = palette;
        }

        /// <summary>
        /// Only foreground and weight come through; any other setting of the rule is not applied.
        /// </summary>
        protected override void ApplyColorToElement(VisualLineElement element, HighlightingColor color)
        {
            // The colour is chosen by the rule's colour name; an unnamed rule asks the palette for
            // the empty name.
            element.TextRunProperties.SetForegroundBrush(_palette.GetForeground(color.Name ?? string.Empty));
            // Weight changes only when the rule sets one; family and style are kept.
            if (color.FontWeight is not null)
            {
                element.TextRunProperties.SetTypeface(new Typeface(
                    element.TextRunProperties.Typeface.FontFamily,
                    element.TextRunProperties.Typeface.Style,
                    color.FontWeight.Value));
            }
        }
    }
}
