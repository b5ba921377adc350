using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Chat;

/// <summary>
/// A PlantUML or Mermaid block drawn as a diagram under a header naming it. Text that does not
/// parse as a class, sequence or flowchart diagram is shown as code instead.
/// </summary>
internal sealed class UmlDiagramBlockView : Border
{
    private readonly Border _headerBorder;
    private readonly TextBlock _header;
    private readonly ScrollViewer _body;
    private string _language;
    private double _fontSize;
    private int _themeIndex;

    public UmlDiagramBlockView(string text, string? language, double fontSize, int themeIndex, ApplicationThemePalette? themePalette = null)
    {
        _language = language ?? string.Empty;
        _fontSize = fontSize;
        _themeIndex = themeIndex;
        _header = new TextBlock { Margin = new Thickness(8, 3, 8, 3), FontSize = Math.Max(9, fontSize - 2) };
        _headerBorder = new Border { Child = _header };
        _body = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(10),
        };

        var layout = new DockPanel();
        DockPanel.SetDock(_headerBorder, Dock.Top);
        layout.Children.Add(_headerBorder);
        layout.Children.Add(_body);
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(4);
        ClipToBounds = true;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        Child = layout;
        RawText = text ?? string.Empty;
        Rebuild();
    }

    public string RawText { get; private set; }

    public void Update(string text, string? language, int themeIndex)
    {
        var newText = text ?? string.Empty;
        var newLanguage = language ?? string.Empty;
        if (newText == RawText && newLanguage == _language && themeIndex == _themeIndex)
        {
            return;
        }

        RawText = newText;
        _language = newLanguage;
        _themeIndex = themeIndex;
        Rebuild();
    }

    public void UpdateFontSize(double fontSize)
    {
        _fontSize = fontSize;
        _header.FontSize = Math.Max(9, fontSize - 2);
        switch (_body.Content)
        {
            case UmlDiagramCanvas canvas:
                canvas.UpdateFontSize(fontSize);
                break;
            case FlowchartGraphView graphView:
                graphView.UpdateFontSize(fontSize);
                break;
            case CodeBlockView codeView:
                codeView.UpdateFontSize(fontSize);
                break;
        }
    }

    public void UpdateTheme(int themeIndex)
    {
        if (themeIndex == _themeIndex)
        {
            return;
        }

        _themeIndex = themeIndex;
        Rebuild();
    }

    private void Rebuild()
    {
        var palette = CodeThemePalette.Get(_themeIndex);
        Background = palette.Background;
        BorderBrush = palette.Border;
        _headerBorder.Background = palette.HeaderBackground;
        _header.Foreground = palette.HeaderForeground;

        var content = CodeBlockParser.Parse(RawText, _language);
        var model = UmlDiagramParser.Parse(content.Code, content.Language);
        var dark = IsDark(palette.Background);
        _header.Text = model.Kind == UmlDiagramKind.Unsupported
            ? model.Language
            : $"{model.Language} · {model.Kind}";
        _body.Content = model.Kind switch
        {
            UmlDiagramKind.Class or UmlDiagramKind.Sequence => new UmlDiagramCanvas(model, _fontSize, dark),
            UmlDiagramKind.Flowchart => new FlowchartGraphView(FlowchartGraphBuilder.Build(model, dark), _fontSize, dark),
            _ => new CodeBlockView(RawText, "text", _fontSize, _themeIndex) { BorderThickness = new Thickness(0) },
        };
    }

    private static bool IsDark(IBrush brush)
    {
        return brush is ISolidColorBrush { Color: var color }
            && (0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B) / 255 < 0.5;
    }
}
