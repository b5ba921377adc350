using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using AvaloniaGraphControl;

namespace Melvalin.Avalonia.Chat;

/// <summary>
/// Lays out and draws the graph FlowchartGraphBuilder makes. Nodes go in layers by the longest
/// chain of chart edges reaching them (edges that close a cycle are left out of the layering),
/// in source order within a layer; a subgraph is the frame around its nodes.
/// </summary>
internal sealed class FlowchartGraphView : Control
{
    /// <summary>
    /// Layer gap runs along the flow, node gap across it; GroupPadding is both the frame margin and
    /// the canvas margin.
    /// </summary>
    private const double LayerGap = 46;
    private const double NodeGap = 28;
    private const double GroupPadding = 14;

    private readonly Graph _graph;
    private readonly bool _dark;
    private double _fontSize;
    private readonly Dictionary<FlowchartGraphNode, Rect> _nodeRects = new();
    private readonly Dictionary<FlowchartGraphGroup, Rect> _groupRects = new();
    private Size _size;

    public FlowchartGraphView(Graph graph, double fontSize, bool dark)
    {
        _graph = graph;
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

    /// <summary>
    /// A new brush on every access.
    /// </summary>
    private IBrush EdgeBrush => new SolidColorBrush(Color.Parse(_dark ? "#94A3B8" : "#475569"));

    private FormattedText Text(string text, IBrush brush, bool bold = false)
    {
        return new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, bold ? FontWeight.SemiBold : FontWeight.Normal),
            _fontSize,
            brush);
    }

    /// <summary>
    /// availableSize is ignored: the control asks for the full size its layout needs, and
    /// ClipToBounds cuts what does not fit.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        Layout();
        return _size;
    }

    private void Layout()
    {
        _nodeRects.Clear();
        _groupRects.Clear();
        // Only nodes on some edge or with an entry in Parent are laid out; nodes are ordered by
        // source Order.
        var nodes = _graph.Edges
            .SelectMany(edge => new[] { edge.Tail, edge.Head })
            .Concat(_graph.Parent.Keys)
            .OfType<FlowchartGraphNode>()
            .Distinct()
            .OrderBy(node => node.Order)
            .ToList();
        // Layout-only edges, ends that are not nodes and self-loops stay out of layering; a
        // self-loop would otherwise push its own node down a layer. Render still draws self-loops.
        var chartEdges = _graph.Edges
            .OfType<FlowchartGraphEdge>()
            .Where(edge => !edge.IsLayoutOnly && edge.Tail is FlowchartGraphNode && edge.Head is FlowchartGraphNode && edge.Tail != edge.Head)
            .ToList();

        var layers = AssignLayers(nodes, chartEdges);
        var sizes = nodes.ToDictionary(node => node, MeasureNode);
        var horizontal = _graph.Orientation == Graph.Orientations.Horizontal;
        // Layers start at twice the padding along the flow and at one padding across it. With
        // nodes 30 tall in a top-down chart, layer 0 sits at 28 and layer 1 at 28 + 30 + 46 = 104.
        double offset = GroupPadding * 2, extent = 0;
        foreach (var layer in nodes.GroupBy(node => layers[node]).OrderBy(group => group.Key))
        {
            double position = GroupPadding, thickness = 0;
            // Sorting by subgraph first keeps members of one subgraph side by side so their frame
            // stays compact; nodes outside any subgraph sort as empty and come first.
            foreach (var node in layer.OrderBy(node => node.SubgraphId ?? string.Empty).ThenBy(node => node.Order))
            {
                var size = sizes[node];
                _nodeRects[node] = horizontal
                    ? new Rect(offset, position, size.Width, size.Height)
                    : new Rect(position, offset, size.Width, size.Height);
                // Position moves across the layer; thickness is the deepest node, which sets where
                // the next layer starts.
                position += (horizontal ? size.Height : size.Width) + NodeGap;
                thickness = Math.Max(thickness, horizontal ? size.Width : size.Height);
            }

            extent = Math.Max(extent, position);
            offset += thickness + LayerGap;
        }

        foreach (var group in _graph.Parent.Values.OfType<FlowchartGraphGroup>().Distinct())
        {
            // A frame wraps only the node rectangles of its members; a group with no laid-out
            // member gets no frame.
            var members = _nodeRects.Where(pair => group.NodeIds.Contains(pair.Key.Id)).Select(pair => pair.Value).ToList();
            if (members.Count == 0)
            {
                continue;
            }

            var bounds = members.Aggregate((a, b) => a.Union(b));
            var title = Text(group.Label, group.Style.Text, bold: true);
            // Padding on every side plus the title height on top. Members spanning (100, 50,
            // 200×80) with an 18 high title give a frame at (86, 18), 228×126.
            _groupRects[group] = new Rect(
                bounds.X - GroupPadding,
                bounds.Y - GroupPadding - title.Height,
                bounds.Width + GroupPadding * 2,
                bounds.Height + GroupPadding * 2 + title.Height);
        }

        var all = _nodeRects.Values.Concat(_groupRects.Values).ToList();
        // An empty graph measures as zero size.
        _size = all.Count == 0
            ? default
            : new Size(all.Max(rect => rect.Right) + GroupPadding, all.Max(rect => rect.Bottom) + GroupPadding);
        // Frames may reach above the first layer: shift everything down so none is cut off.
        var top = all.Count == 0 ? 0 : all.Min(rect => rect.Y);
        if (top < 0)
        {
            foreach (var node in _nodeRects.Keys.ToList())
            {
                _nodeRects[node] = _nodeRects[node].Translate(new Vector(0, -top));
            }

            foreach (var group in _groupRects.Keys.ToList())
            {
                _groupRects[group] = _groupRects[group].Translate(new Vector(0, -top));
            }

            // Only height grows: nodes start at x ≥ 14 and frames reach at most 14 further left,
            // so x never goes negative.
            _size = new Size(_size.Width, _size.Height - top);
        }
    }

    /// <summary>
    /// Longest-path layering: each node goes one layer below the deepest node with a kept edge into
    /// it.
    /// </summary>
    private static Dictionary<FlowchartGraphNode, int> AssignLayers(List<FlowchartGraphNode> nodes, List<FlowchartGraphEdge> edges)
    {
        var outgoing = nodes.ToDictionary(node => node, _ => new List<FlowchartGraphNode>());
        foreach (var edge in edges)
        {
            // The casts hold because chartEdges keeps only node ends, and every edge end is in
            // nodes.
            outgoing[(FlowchartGraphNode)edge.Tail].Add((FlowchartGraphNode)edge.Head);
        }

        // A depth-first pass in source order keeps only forward edges, so cycles cannot make the
        // layering loop.
        var state = new Dictionary<FlowchartGraphNode, int>();
        // Tree edges and edges to finished nodes are kept; an edge to a node still on the current
        // path closes a cycle and is dropped.
        var forward = nodes.ToDictionary(node => node, _ => new List<FlowchartGraphNode>());
        var postOrder = new List<FlowchartGraphNode>();

        void Visit(FlowchartGraphNode node)
        {
            // 1 means on the current path, 2 means finished.
            state[node] = 1;
            foreach (var next in outgoing[node])
            {
                if (!state.TryGetValue(next, out var nextState))
                {
                    forward[node].Add(next);
                    // Recursive, so the stack depth grows with the longest chain.
                    Visit(next);
                }
                else if (nextState == 2)
                {
                    forward[node].Add(next);
                }
            }

            state[node] = 2;
            postOrder.Add(node);
        }

        // The filter runs lazily, so nodes already reached from an earlier root are skipped.
        foreach (var node in nodes.Where(node => !state.ContainsKey(node)))
        {
            Visit(node);
        }

        var layers = nodes.ToDictionary(node => node, _ => 0);
        // Reverse post-order puts every node after all nodes with a kept edge into it, so its
        // layer is final before it pushes its successors. With A→B, A→C and B→C, C lands in layer
        // 2.
        for (var i = postOrder.Count - 1; i >= 0; i--)
        {
            var node = postOrder[i];
            foreach (var next in forward[node])
            {
                layers[next] = Math.Max(layers[next], layers[node] + 1);
            }
        }

        return layers;
    }

    private Size MeasureNode(FlowchartGraphNode node)
    {
        var text = Text(node.Label, node.Style.Text);
        // A label 40×16 gives 64×30; a rhombus grows to 96×48 so the label fits inside the
        // diamond, a circle becomes a 70×70 square, and the default shape is at least 60 wide.
        var width = text.Width + 24;
        var height = text.Height + 14;
        return node.Shape switch
        {
            FlowchartNodeShape.Rhombus => new Size(width * 1.5, height * 1.6),
            FlowchartNodeShape.Circle => new Size(Math.Max(width, height) + 6, Math.Max(width, height) + 6),
            FlowchartNodeShape.Hexagon => new Size(width + 20, height),
            FlowchartNodeShape.Cylinder => new Size(width, height + 12),
            _ => new Size(Math.Max(width, 60), height),
        };
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // Frames first, then edges, then nodes, so nodes cover edge ends and frames stay behind
        // everything.
        foreach (var (group, rect) in _groupRects.OrderBy(pair => pair.Key.Order))
        {
            context.DrawRectangle(group.Style.Fill, new Pen(group.Style.Stroke, group.Style.StrokeWidth), rect, 6, 6);
            context.DrawText(Text(group.Label, group.Style.Text, bold: true), new Point(rect.X + 8, rect.Y + 4));
        }

        foreach (var edge in _graph.Edges.OfType<FlowchartGraphEdge>().Where(edge => !edge.IsLayoutOnly))
        {
            // Edges whose ends were not laid out are skipped.
            if (edge.Tail is not FlowchartGraphNode tail || edge.Head is not FlowchartGraphNode head
                || !_nodeRects.TryGetValue(tail, out var from) || !_nodeRects.TryGetValue(head, out var to))
            {
                continue;
            }

            RenderEdge(context, edge, from, to);
        }

        foreach (var (node, rect) in _nodeRects)
        {
            RenderNode(context, node, rect);
        }
    }

    private void RenderEdge(DrawingContext context, Edge edge, Rect from, Rect to)
    {
        var pen = new Pen(EdgeBrush, 1.3);
        // Each end is cut where the line towards the other node's centre leaves the node's
        // rectangle.
        var start = Clip(from, to.Center);
        var end = Clip(to, from.Center);
        // Equal rectangles mean the same node, since laid-out nodes never share a rectangle.
        if (from == to)
        {
            // A node pointing at itself gets a loop on its right side.
            start = new Point(from.Right, from.Center.Y - 6);
            end = new Point(from.Right, from.Center.Y + 6);
            // The loop runs 16 px to the right and spans 12 px vertically.
            context.DrawLine(pen, start, start + new Vector(16, 0));
            context.DrawLine(pen, start + new Vector(16, 0), end + new Vector(16, 0));
            context.DrawLine(pen, end + new Vector(16, 0), end);
        }
        else
        {
            context.DrawLine(pen, start, end);
        }

        if (edge.HeadSymbol == Edge.Symbol.Arrow)
        {
            // On a loop the head arrow comes in from the outer corner; otherwise it points along
            // the line at end.
            DrawArrow(context, from == to ? end + new Vector(16, 0) : start, end);
        }

        if (edge.TailSymbol == Edge.Symbol.Arrow)
        {
            // The tail arrow points back at start.
            DrawArrow(context, end, start);
        }

        var labelText = edge.Label?.ToString();
        if (!string.IsNullOrEmpty(labelText))
        {
            var label = Text(labelText, _dark ? Brushes.WhiteSmoke : Brushes.Black);
            // The label is centred on the line's midpoint over a mostly opaque box 2 px larger, so
            // it stays readable over the line.
            var middle = new Point((start.X + end.X) / 2 - label.Width / 2, (start.Y + end.Y) / 2 - label.Height / 2);
            context.FillRectangle(new SolidColorBrush(Color.Parse(_dark ? "#E0111827" : "#E0FFFFFF")), new Rect(middle, new Size(label.Width, label.Height)).Inflate(2));
            context.DrawText(label, middle);
        }
    }

    private void DrawArrow(DrawingContext context, Point from, Point tip)
    {
        // Both back corners lie 9 px from the tip, 0.4 rad either side of the line.
        var angle = Math.Atan2(tip.Y - from.Y, tip.X - from.X);
        var geometry = new StreamGeometry();
        using (var figure = geometry.Open())
        {
            figure.BeginFigure(tip, true);
            figure.LineTo(new Point(tip.X - 9 * Math.Cos(angle - 0.4), tip.Y - 9 * Math.Sin(angle - 0.4)));
            figure.LineTo(new Point(tip.X - 9 * Math.Cos(angle + 0.4), tip.Y - 9 * Math.Sin(angle + 0.4)));
            figure.EndFigure(true);
        }

        context.DrawGeometry(EdgeBrush, null, geometry);
    }

    private void RenderNode(DrawingContext context, FlowchartGraphNode node, Rect rect)
    {
        var style = node.Style;
        var pen = new Pen(style.Stroke, style.StrokeWidth);
        switch (node.Shape)
        {
            case FlowchartNodeShape.Rhombus:
                context.DrawGeometry(style.Fill, pen, Polygon(
                    new Point(rect.Center.X, rect.Top), new Point(rect.Right, rect.Center.Y),
                    new Point(rect.Center.X, rect.Bottom), new Point(rect.Left, rect.Center.Y)));
                break;
            case FlowchartNodeShape.Hexagon:
                context.DrawGeometry(style.Fill, pen, Polygon(
                    new Point(rect.Left + 10, rect.Top), new Point(rect.Right - 10, rect.Top), new Point(rect.Right, rect.Center.Y),
                    new Point(rect.Right - 10, rect.Bottom), new Point(rect.Left + 10, rect.Bottom), new Point(rect.Left, rect.Center.Y)));
                break;
            case FlowchartNodeShape.Parallelogram:
            case FlowchartNodeShape.Trapezoid:
            case FlowchartNodeShape.Asymmetric:
                context.DrawGeometry(style.Fill, pen, Polygon(
                    new Point(rect.Left + 10, rect.Top), new Point(rect.Right, rect.Top),
                    new Point(rect.Right - 10, rect.Bottom), new Point(rect.Left, rect.Bottom)));
                break;
            case FlowchartNodeShape.Circle:
                context.DrawEllipse(style.Fill, pen, rect);
                break;
            case FlowchartNodeShape.Cylinder:
                // The rounded ends come from corner radii of half the width by 6; the top ellipse,
                // 12 high, shows the lid.
                context.DrawRectangle(style.Fill, pen, rect, rect.Width / 2, 6);
                context.DrawEllipse(null, pen, new Rect(rect.X, rect.Y, rect.Width, 12));
                break;
            case FlowchartNodeShape.Stadium:
                context.DrawRectangle(style.Fill, pen, rect, rect.Height / 2, rect.Height / 2);
                break;
            case FlowchartNodeShape.Rounded:
                context.DrawRectangle(style.Fill, pen, rect, 8, 8);
                break;
            case FlowchartNodeShape.Subroutine:
                context.DrawRectangle(style.Fill, pen, rect);
                context.DrawLine(pen, new Point(rect.Left + 5, rect.Top), new Point(rect.Left + 5, rect.Bottom));
                context.DrawLine(pen, new Point(rect.Right - 5, rect.Top), new Point(rect.Right - 5, rect.Bottom));
                break;
            default:
                context.DrawRectangle(style.Fill, pen, rect, 2, 2);
                break;
        }

        var text = Text(node.Label, style.Text);
        text.TextAlignment = TextAlignment.Center;
        // Centred within the node's width; kept at least 1.
        text.MaxTextWidth = Math.Max(1, rect.Width);
        // Cylinder text moves 4 px down to clear the lid.
        context.DrawText(text, new Point(rect.X, rect.Center.Y - text.Height / 2 + (node.Shape == FlowchartNodeShape.Cylinder ? 4 : 0)));
    }

    /// <summary>
    /// Needs at least one point; the figure is closed back to the first.
    /// </summary>
    private static StreamGeometry Polygon(params Point[] points)
    {
        var geometry = new StreamGeometry();
        using var figure = geometry.Open();
        figure.BeginFigure(points[0], true);
        foreach (var point in points.Skip(1))
        {
            figure.LineTo(point);
        }

        figure.EndFigure(true);
        return geometry;
    }

    /// <summary>
    /// Scales the vector from the centre until it meets the nearer side. For a 100×40 rect at the
    /// origin toward (250, 60): dx = 200, dy = 40, scale = min(0.25, 0.5) = 0.25, giving (100, 30)
    /// on the right edge.
    /// </summary>
    private static Point Clip(Rect rect, Point toward)
    {
        var center = rect.Center;
        var dx = toward.X - center.X;
        var dy = toward.Y - center.Y;
        if (dx == 0 && dy == 0)
        {
            return center;
        }

        // double.MaxValue stands in for an axis with no offset, so it never wins the Min.
        var scale = Math.Min(
            dx == 0 ? double.MaxValue : rect.Width / 2 / Math.Abs(dx),
            dy == 0 ? double.MaxValue : rect.Height / 2 / Math.Abs(dy));
        return new Point(center.X + dx * scale, center.Y + dy * scale);
    }
}
