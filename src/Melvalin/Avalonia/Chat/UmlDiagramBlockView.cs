using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;

namespace Melvalin.Avalonia.Chat;

/// <summary>
/// A PlantUML or Mermaid block drawn as a diagram under a header naming it. Text that does not
/// parse as a class, sequence or flowchart diagram is shown as code instead. A diagram zooms with
/// Ctrl+wheel about the pointer, pans with a left-button drag, and the block's frame is
/// highlighted under the pointer; the main window forwards the same input while it is protected.
/// </summary>
internal sealed class UmlDiagramBlockView : Border, IDiagramPanZoomView, IDiagramHoverView
{
    /// <summary>
    /// Zoom stays between 0.25 and 4 times. One wheel notch multiplies or divides it by 1.2, so two
    /// notches out from 1 give about 0.69.
    /// </summary>
    private const double MinZoom = 0.25;
    private const double MaxZoom = 4;
    private const double ZoomStepPerNotch = 1.2;
    private readonly Border _headerBorder;
    private readonly TextBlock _header;
    private readonly ScrollViewer _body;
    private string _language;
    private double _fontSize;
    private int _themeIndex;
    private double _zoom = 1;
    private Vector _pan;
    private Point? _panStartPoint;
    private Vector _panStartOffset;

    public UmlDiagramBlockView(string text, string? language, double fontSize, int themeIndex, ApplicationThemePalette? themePalette = null)
    {
        _language = language ?? string.Empty;
        _fontSize = fontSize;
        _themeIndex = themeIndex;
        // Header text is 2 smaller than the body text, but never below 9.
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
        // RawText must be set before Rebuild, which parses it.
        Rebuild();

        PointerPressed += (_, e) =>
        {
            // Pans only over a drawn diagram. Over the code view the press stays unhandled.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && TryBeginPan(e.GetPosition(this)))
            {
                // Capture keeps moves and the release arriving after the pointer leaves the block.
                // Losing capture ends the pan as well.
                e.Pointer.Capture(this);
                e.Handled = true;
            }
        };
        PointerMoved += (_, e) =>
        {
            // Hover is not updated during a pan.
            if (_panStartPoint != null)
                ContinuePan(e.GetPosition(this));
            else
                UpdatePointerHover(e.GetPosition(this));
        };
        PointerReleased += (_, _) => EndPan();
        PointerCaptureLost += (_, _) => EndPan();
        PointerExited += (_, _) => ClearPointerHover();
        PointerWheelChanged += (_, e) =>
        {
            // Without Ctrl the wheel is left for scrolling. Delta is scaled to 120 per notch and
            // truncated, so a movement below 1/120 of a notch gives 0 and is ignored.
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control) && TryHandleWheel(e.GetPosition(this), (int)(e.Delta.Y * 120)))
                e.Handled = true;
        };
    }

    /// <summary>The drawn diagram, or null while the block shows code.</summary>
    private Control? Diagram => _body.Content is UmlDiagramCanvas or FlowchartGraphView ? (Control)_body.Content : null;

    public bool TryBeginPan(Point point)
    {
        if (Diagram == null)
            return false;

        _panStartPoint = point;
        _panStartOffset = _pan;
        return true;
    }

    public void ContinuePan(Point point)
    {
        if (_panStartPoint is not { } start)
            return;

        // Measured from the press, so each move sets the pan outright instead of adding to it.
        _pan = _panStartOffset + (point - start);
        ApplyTransform();
    }

    public void EndPan()
    {
        _panStartPoint = null;
    }

    /// <summary>
    /// One wheel notch (120) zooms by ZoomStepPerNotch; the diagram point under the pointer stays
    /// there.
    /// </summary>
    public bool TryHandleWheel(Point point, int delta)
    {
        // diagramPoint is in the diagram's own unscaled coordinates.
        if (Diagram is not { } diagram || delta == 0 || this.TranslatePoint(point, diagram) is not { } diagramPoint)
            return false;

        var zoom = Math.Clamp(_zoom * Math.Pow(ZoomStepPerNotch, delta / 120.0), MinZoom, MaxZoom);
        // A point shows at pan + zoom · point, so shifting pan by point · (old − new) keeps it in
        // place. For example, with x 100 and zoom going from 1 to 1.2, pan x drops by 20, and 100
        // · 1.2 − 20 = 100.
        _pan += new Vector(diagramPoint.X, diagramPoint.Y) * (_zoom - zoom);
        _zoom = zoom;
        ApplyTransform();
        return true;
    }

    public void UpdatePointerHover(Point point)
    {
        // The frame takes the header foreground only while a diagram is shown.
        BorderBrush = Diagram != null
            ? CodeThemePalette.Get(_themeIndex).HeaderForeground
            : CodeThemePalette.Get(_themeIndex).Border;
    }

    public void ClearPointerHover()
    {
        BorderBrush = CodeThemePalette.Get(_themeIndex).Border;
    }

    private void ApplyTransform()
    {
        if (Diagram is not { } diagram)
            return;

        // A top-left origin with scale before translation matches the pan + zoom · point used when
        // zooming.
        diagram.RenderTransformOrigin = RelativePoint.TopLeft;
        diagram.RenderTransform = new MatrixTransform(Matrix.CreateScale(_zoom, _zoom) * Matrix.CreateTranslation(_pan.X, _pan.Y));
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
        // The font size is pushed into the current view without rebuilding it.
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
        // Anything the parser cannot draw falls back to a plain code view of the whole raw text.
        _body.Content = model.Kind switch
        {
            UmlDiagramKind.Class or UmlDiagramKind.Sequence => new UmlDiagramCanvas(model, _fontSize, dark),
            UmlDiagramKind.Flowchart => new FlowchartGraphView(FlowchartGraphBuilder.Build(model, dark), _fontSize, dark),
            _ => new CodeBlockView(RawText, "text", _fontSize, _themeIndex) { BorderThickness = new Thickness(0) },
        };
        // A rebuilt diagram keeps the current zoom and pan.
        ApplyTransform();
    }

    private static bool IsDark(IBrush brush)
    {
        // Luminance with the Rec. 709 weights. Mid-grey (128, 128, 128) gives 0.502 and counts as
        // light. Brushes that are not solid colours count as light.
        return brush is ISolidColorBrush { Color: var color }
            && (0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B) / 255 < 0.5;
    }
}
