using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Melvalin.Avalonia.Chat;

/// <summary>
/// Draws a parsed class or sequence diagram. Classes are boxes in a grid joined by their
/// relations; a sequence is a row of participants with lifelines and one row per step.
/// </summary>
internal sealed class UmlDiagramCanvas : Control
{
    private const double Gap = 40;
    private const double BoxPadding = 8;

    private readonly UmlDiagramModel _model;
    private readonly bool _dark;
    private double _fontSize;
    /// <summary>
    /// Filled by measure and read by render. Names match ignoring case, so a relation may spell a
    /// class in different case. Two classes differing only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, Rect> _boxes = new(StringComparer.OrdinalIgnoreCase);
    private Size _diagramSize;

    public UmlDiagramCanvas(UmlDiagramModel model, double fontSize, bool dark)
    {
        _model = model;
        _fontSize = fontSize;
        _dark = dark;
        ClipToBounds = true;
    }

    public void UpdateFontSize(double fontSize)
    {
        _fontSize = fontSize;
        InvalidateMeasure();
        InvalidateVisual();
    }

    private IBrush Foreground => _dark ? Brushes.WhiteSmoke : new SolidColorBrush(Color.Parse("#0F172A"));
    private IBrush BoxFill => new SolidColorBrush(Color.Parse(_dark ? "#1F2937" : "#F8FAFC"));
    private IBrush NoteFill => new SolidColorBrush(Color.Parse(_dark ? "#78350F" : "#FEF3C7"));
    private IBrush LineBrush => new SolidColorBrush(Color.Parse(_dark ? "#94A3B8" : "#475569"));

    protected override Size MeasureOverride(Size availableSize)
    {
        _boxes.Clear();
        // Render relies on these boxes, and layout measures before it renders. The returned size
        // ignores availableSize.
        _diagramSize = _model.Kind == UmlDiagramKind.Sequence ? LayoutSequence() : LayoutClasses();
        return _diagramSize;
    }

    private FormattedText Text(string text, bool bold = false, double? size = null)
    {
        return new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, bold ? FontWeight.Bold : FontWeight.Normal),
            size ?? _fontSize,
            Foreground);
    }

    private static string ClassTitle(UmlClassNode node)
    {
        return string.IsNullOrEmpty(node.Annotation) ? node.Name : $"«{node.Annotation}»\n{node.Name}";
    }

    private Size LayoutClasses()
    {
        // A near-square grid: 5 classes give 3 columns and 2 rows. With no classes there is one
        // column and no rows.
        var columns = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(_model.Classes.Count)));
        var sizes = _model.Classes.Select(node =>
        {
            var title = Text(ClassTitle(node), bold: true);
            var members = Text(string.Join('\n', node.Members));
            // Members are measured as one multi-line block. Boxes are at least 80 wide.
            var width = Math.Max(title.Width, node.Members.Count > 0 ? members.Width : 0) + BoxPadding * 2;
            var height = title.Height + BoxPadding * 2 + (node.Members.Count > 0 ? members.Height + BoxPadding : 0);
            return new Size(Math.Max(80, width), height);
        }).ToList();

        double y = 0, maxWidth = 0;
        for (var row = 0; row * columns < sizes.Count; row++)
        {
            double x = 0, rowHeight = 0;
            for (var column = 0; column < columns && row * columns + column < sizes.Count; column++)
            {
                var index = row * columns + column;
                _boxes[_model.Classes[index].Name] = new Rect(new Point(x, y), sizes[index]);
                // Boxes sit 60 apart in both directions. The trailing gap is removed after each
                // row and after the last row.
                x += sizes[index].Width + Gap * 1.5;
                rowHeight = Math.Max(rowHeight, sizes[index].Height);
            }

            maxWidth = Math.Max(maxWidth, x - Gap * 1.5);
            y += rowHeight + Gap * 1.5;
        }

        // With no classes this gives a 2 by 2 size.
        return new Size(maxWidth + 2, Math.Max(0, y - Gap * 1.5) + 2);
    }

    private Size LayoutSequence()
    {
        double x = 0, headerHeight = 0;
        foreach (var participant in _model.Participants)
        {
            var label = Text(participant.Label, bold: true);
            // Participant boxes are at least 70 wide, 80 apart, and all on the top row.
            var size = new Size(Math.Max(70, label.Width + BoxPadding * 2), label.Height + BoxPadding * 2);
            _boxes[participant.Id] = new Rect(new Point(x, 0), size);
            x += size.Width + Gap * 2;
            headerHeight = Math.Max(headerHeight, size.Height);
        }

        // A row holds two text lines plus 6. One extra row below the last step carries the
        // lifelines past it.
        var rowHeight = Text("Ag").Height * 2 + 6;
        return new Size(Math.Max(0, x - Gap * 2) + 2, headerHeight + rowHeight * (_model.SequenceSteps.Count + 1));
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (_model.Kind == UmlDiagramKind.Sequence)
        {
            RenderSequence(context);
        }
        else
        {
            RenderClasses(context);
        }
    }

    private void RenderClasses(DrawingContext context)
    {
        foreach (var relation in _model.Relations)
        {
            // Relations naming an unknown class are skipped.
            if (!_boxes.TryGetValue(relation.From, out var from) || !_boxes.TryGetValue(relation.To, out var to))
            {
                continue;
            }

            var pen = new Pen(LineBrush, 1.2, relation.IsDashed ? new DashStyle([4, 3], 0) : null);
            // Both ends stop at the box edges, on the line between the two centres.
            var start = ClipToRect(from, to.Center);
            var end = ClipToRect(to, from.Center);
            context.DrawLine(pen, start, end);

            // The head sits where the arrow points: "<|--" and "<--" at the start, the others at
            // the end; "*" and "o" mark the owning side with a diamond.
            var arrow = relation.Arrow;
            // '|' is tested first because "<|--" also contains '<'.
            if (arrow.Contains('|'))
            {
                DrawHead(context, pen, relation.ArrowAtStart ? end : start, relation.ArrowAtStart ? start : end, filled: false, triangle: true);
            }
            else if (arrow.Contains('<') || arrow.Contains('>'))
            {
                DrawHead(context, pen, relation.ArrowAtStart ? end : start, relation.ArrowAtStart ? start : end, filled: false, triangle: false);
            }
            else if (arrow.StartsWith('*') || arrow.StartsWith('o'))
            {
                DrawDiamond(context, pen, end, start, arrow.StartsWith('*'));
            }
            else if (arrow.EndsWith('*') || arrow.EndsWith('o'))
            {
                DrawDiamond(context, pen, start, end, arrow.EndsWith('*'));
            }

        }

        foreach (var node in _model.Classes)
        {
            // After measure every class has an entry, so this lookup does not miss.
            var box = _boxes[node.Name];
            context.DrawRectangle(BoxFill, new Pen(LineBrush, 1.2), box, 3, 3);
            var title = Text(ClassTitle(node), bold: true);
            title.TextAlignment = TextAlignment.Center;
            // The title is centred over the inner width of the box.
            title.MaxTextWidth = box.Width - BoxPadding * 2;
            context.DrawText(title, new Point(box.X + BoxPadding, box.Y + BoxPadding));
            if (node.Members.Count > 0)
            {
                // Halfway between the title's bottom at padding + title height and the members,
                // which start half a padding below the line.
                var separatorY = box.Y + BoxPadding * 1.5 + title.Height;
                context.DrawLine(new Pen(LineBrush, 1), new Point(box.X, separatorY), new Point(box.Right, separatorY));
                context.DrawText(Text(string.Join('\n', node.Members)), new Point(box.X + BoxPadding, separatorY + BoxPadding / 2));
            }
        }

        // Labels go on top of the boxes so a short relation does not hide its own label.
        foreach (var relation in _model.Relations.Where(relation => relation.Label.Length > 0))
        {
            if (_boxes.TryGetValue(relation.From, out var from) && _boxes.TryGetValue(relation.To, out var to))
            {
                var start = ClipToRect(from, to.Center);
                var end = ClipToRect(to, from.Center);
                var label = Text(relation.Label, size: _fontSize - 1);
                context.DrawText(label, new Point((start.X + end.X) / 2 - label.Width / 2, (start.Y + end.Y) / 2 - label.Height - 2));
            }
        }
    }

    private void RenderSequence(DrawingContext context)
    {
        // Only participants are in _boxes here, so this matches the header height from layout. It
        // is 0 with no participants.
        var headerHeight = _boxes.Values.Select(box => box.Height).DefaultIfEmpty(0).Max();
        var rowHeight = Text("Ag").Height * 2 + 6;
        var lifelinePen = new Pen(LineBrush, 1, new DashStyle([3, 3], 0));
        foreach (var participant in _model.Participants)
        {
            var box = _boxes[participant.Id];
            context.DrawLine(lifelinePen, new Point(box.Center.X, box.Bottom), new Point(box.Center.X, _diagramSize.Height));
            context.DrawRectangle(BoxFill, new Pen(LineBrush, 1.2), box, 3, 3);
            var label = Text(participant.Label, bold: true);
            context.DrawText(label, new Point(box.Center.X - label.Width / 2, box.Y + BoxPadding));
        }

        // The first step sits one row under the header, leaving room for its text above the arrow.
        var y = headerHeight + rowHeight;
        foreach (var step in _model.SequenceSteps)
        {
            if (!_boxes.TryGetValue(step.From, out var from) || !_boxes.TryGetValue(step.To, out var to))
            {
                // A step naming an unknown participant still takes its row, so later steps keep
                // their places.
                y += rowHeight;
                continue;
            }

            var text = Text(step.Text, size: _fontSize - 1);
            if (step.Kind == UmlSequenceStepKind.Note)
            {
                // A note spans both lifelines plus 30 on each side, widens to fit its text, and
                // sits just above the row line.
                var left = Math.Min(from.Center.X, to.Center.X) - 30;
                var right = Math.Max(from.Center.X, to.Center.X) + 30;
                var width = Math.Max(right - left, text.Width + BoxPadding * 2);
                var note = new Rect(left, y - text.Height - 4, width, text.Height + 6);
                context.DrawRectangle(NoteFill, new Pen(LineBrush, 1), note);
                context.DrawText(text, new Point(note.X + BoxPadding, note.Y + 3));
            }
            else if (from == to)
            {
                // A message to itself is a small loop to the right of the lifeline.
                var pen = new Pen(LineBrush, 1.2, step.IsDashed ? new DashStyle([4, 3], 0) : null);
                var x = from.Center.X;
                context.DrawLine(pen, new Point(x, y - 10), new Point(x + 30, y - 10));
                context.DrawLine(pen, new Point(x + 30, y - 10), new Point(x + 30, y));
                context.DrawLine(pen, new Point(x + 30, y), new Point(x, y));
                DrawHead(context, pen, new Point(x + 30, y), new Point(x, y), filled: true, triangle: false);
                context.DrawText(text, new Point(x + 34, y - 10 - text.Height / 2));
            }
            else
            {
                var pen = new Pen(LineBrush, 1.2, step.IsDashed ? new DashStyle([4, 3], 0) : null);
                var start = new Point(from.Center.X, y);
                var end = new Point(to.Center.X, y);
                context.DrawLine(pen, start, end);
                // Arrows containing ">>" or ")" get an open head. All others get a filled one.
                DrawHead(context, pen, start, end, filled: !step.Arrow.Contains(">>") && !step.Arrow.Contains(')'), triangle: false);
                context.DrawText(text, new Point(Math.Min(start.X, end.X) + 6, y - text.Height - 2));
            }

            y += rowHeight;
        }
    }

    private static Point ClipToRect(Rect rect, Point toward)
    {
        var center = rect.Center;
        var dx = toward.X - center.X;
        var dy = toward.Y - center.Y;
        // A target at the centre returns the centre itself, which avoids dividing by zero below.
        if (dx == 0 && dy == 0)
        {
            return center;
        }

        // Scales to the nearer edge. For a 100 by 40 box with the target 200 to the right at the
        // same height, scale = 50 / 200 = 0.25, so the point lands on the right edge.
        var scale = Math.Min(
            dx == 0 ? double.MaxValue : rect.Width / 2 / Math.Abs(dx),
            dy == 0 ? double.MaxValue : rect.Height / 2 / Math.Abs(dy));
        return new Point(center.X + dx * scale, center.Y + dy * scale);
    }

    private void DrawHead(DrawingContext context, Pen pen, Point from, Point tip, bool filled, bool triangle)
    {
        var angle = Math.Atan2(tip.Y - from.Y, tip.X - from.X);
        var size = triangle ? 12 : 9;
        // Barbs sit ±0.45 rad (about 26°) off the shaft. They are 12 long for triangles and 9
        // otherwise.
        var left = new Point(tip.X - size * Math.Cos(angle - 0.45), tip.Y - size * Math.Sin(angle - 0.45));
        var right = new Point(tip.X - size * Math.Cos(angle + 0.45), tip.Y - size * Math.Sin(angle + 0.45));
        if (!triangle && !filled)
        {
            context.DrawLine(pen, tip, left);
            context.DrawLine(pen, tip, right);
            return;
        }

        var geometry = new StreamGeometry();
        using (var figure = geometry.Open())
        {
            figure.BeginFigure(tip, true);
            figure.LineTo(left);
            figure.LineTo(right);
            figure.EndFigure(true);
        }

        // Triangles are drawn hollow in the box fill. Filled heads take the line colour.
        context.DrawGeometry(triangle ? BoxFill : LineBrush, new Pen(LineBrush, 1.2), geometry);
    }

    private void DrawDiamond(DrawingContext context, Pen pen, Point from, Point tip, bool filled)
    {
        var angle = Math.Atan2(tip.Y - from.Y, tip.X - from.X);
        // distance runs back along the shaft from the tip, and offset runs across it.
        Point At(double distance, double offset) => new(
            tip.X - distance * Math.Cos(angle) - offset * Math.Sin(angle),
            tip.Y - distance * Math.Sin(angle) + offset * Math.Cos(angle));

        var geometry = new StreamGeometry();
        using (var figure = geometry.Open())
        {
            figure.BeginFigure(tip, true);
            // The diamond is 14 long and 10 wide, with one point at the tip.
            figure.LineTo(At(7, 5));
            figure.LineTo(At(14, 0));
            figure.LineTo(At(7, -5));
            figure.EndFigure(true);
        }

        context.DrawGeometry(filled ? LineBrush : BoxFill, new Pen(LineBrush, 1.2), geometry);
    }
}
