using System.Text.RegularExpressions;

namespace Melvalin.Avalonia.Chat;

/// <summary>
/// Reads Mermaid "flowchart"/"graph" blocks: node shapes, edge chains with labels, subgraphs,
/// and style/classDef/class lines. Node ids are matched without case, like the graph builder.
/// </summary>
internal static class MermaidFlowchartParser
{
    /// <summary>
    /// Multiline, so a header on any line of the text matches; a direction and a trailing ";" are
    /// optional.
    /// </summary>
    private static readonly Regex HeaderRegex = new(
        @"^\s*(?:flowchart|graph)(?:\s+(?:TB|TD|BT|RL|LR))?\s*;?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// \G anchors at the position passed to Match, so the id is read right where the previous token
    /// ended; leading spaces are allowed.
    /// </summary>
    private static readonly Regex NodeIdRegex = new(@"\G\s*(?<id>[\p{L}\p{N}_$]+)", RegexOptions.Compiled);

    /// <summary>
    /// Longer openers come first so "((" is not read as "(" and "[(" is not read as "[".
    /// </summary>
    private static readonly (string Open, string Close, FlowchartNodeShape Shape)[] Shapes =
    [
        ("(((", ")))", FlowchartNodeShape.Circle),
        ("((", "))", FlowchartNodeShape.Circle),
        ("([", "])", FlowchartNodeShape.Stadium),
        ("[[", "]]", FlowchartNodeShape.Subroutine),
        ("[(", ")]", FlowchartNodeShape.Cylinder),
        ("[/", "/]", FlowchartNodeShape.Parallelogram),
        ("[\\", "\\]", FlowchartNodeShape.Parallelogram),
        ("[/", "\\]", FlowchartNodeShape.Trapezoid),
        ("{{", "}}", FlowchartNodeShape.Hexagon),
        ("[", "]", FlowchartNodeShape.Rectangle),
        ("(", ")", FlowchartNodeShape.Rounded),
        ("{", "}", FlowchartNodeShape.Rhombus),
        (">", "]", FlowchartNodeShape.Asymmetric),
    ];

    /// <summary>
    /// Either an arrow with the label written inside ("-- yes -->") or a plain arrow, each
    /// optionally followed by a "|label|".
    /// </summary>
    private static readonly Regex EdgeRegex = new(
        @"\G\s*(?:(?<open>--|==|-\.)\s+(?<inline>[^|>]+?)\s*(?<arrow>-{2,}[>ox]|={2,}>|\.-+[>ox]?|-{3,}|={3,})|(?<arrow><?(?:-{2,}|={2,}|-\.+-)[>ox]?))\s*(?:\|(?<pipe>[^|]*)\|)?",
        RegexOptions.Compiled);

    /// <summary>
    /// id and the bracketed label are both optional; rest holds any words after them.
    /// </summary>
    private static readonly Regex SubgraphRegex = new(
        @"^subgraph\s+(?<id>[^\[\s]+)?\s*(?:\[(?<label>[^\]]*)\])?\s*(?<rest>.*)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex StyleRegex = new(
        @"^style\s+(?<id>\S+)\s+(?<props>.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex ClassDefRegex = new(
        @"^classDef\s+(?<names>\S+)\s+(?<props>.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex ClassAssignRegex = new(
        @"^class\s+(?<ids>\S+)\s+(?<name>\S+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The arrow must follow an id character or a closing bracket.
    /// </summary>
    private static readonly Regex LooksLikeEdgeRegex = new(
        @"[\p{L}\p{N}_\]\)\}]\s*(?:-->|---|==>|-\.->|-\.-|--\s+\S)", RegexOptions.Compiled);

    /// <summary>
    /// An id followed directly by a shape opener at the start of the line.
    /// </summary>
    private static readonly Regex LooksLikeShapeRegex = new(
        @"^[\p{L}\p{N}_$]+\s*(?:\[|\(|\{|>)", RegexOptions.Compiled);

    public static bool HasFlowchartHeader(string text)
    {
        // Null or empty text is never a header.
        return !string.IsNullOrEmpty(text) && HeaderRegex.IsMatch(text);
    }

    public static bool LooksLikeFlowchartLine(string line)
    {
        // Needs a non-null line.
        var trimmed = line.Trim();
        return trimmed.StartsWith("subgraph ", StringComparison.OrdinalIgnoreCase)
            || LooksLikeEdgeRegex.IsMatch(trimmed)
            || LooksLikeShapeRegex.IsMatch(trimmed);
    }

    public static UmlDiagramModel Parse(IEnumerable<string> lines, string language, string source)
    {
        var state = new ParseState();
        foreach (var rawLine in lines)
        {
            // Mermaid allows several statements on a line separated by ";".
            foreach (var statement in rawLine.Split(';'))
            {
                var line = statement.Trim();
                if (line.Length > 0)
                {
                    ParseStatement(state, line);
                }
            }
        }

        // Classes are applied after every line is read, so class and classDef lines may come
        // before or after the nodes they name.
        ApplyClasses(state);
        var model = new UmlDiagramModel { Kind = UmlDiagramKind.Flowchart, Language = language, Source = source };
        model.FlowchartNodes.AddRange(state.Nodes.Values.OrderBy(node => node.Order));
        model.FlowchartEdges.AddRange(state.Edges);
        model.FlowchartSubgraphs.AddRange(state.Subgraphs.Values.OrderBy(subgraph => subgraph.Order));
        // Text yielding no nodes is reported as unsupported.
        return model.FlowchartNodes.Count == 0
            ? UmlDiagramModel.Unsupported(language, source)
            : model;
    }

    private static void ParseStatement(ParseState state, string line)
    {
        // Headers, direction, linkStyle and click statements are read but ignored.
        if (HasFlowchartHeader(line)
            || line.StartsWith("direction ", StringComparison.OrdinalIgnoreCase)
            || line.StartsWith("linkStyle ", StringComparison.OrdinalIgnoreCase)
            || line.StartsWith("click ", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (string.Equals(line, "end", StringComparison.OrdinalIgnoreCase))
        {
            // An extra "end" with no open subgraph is ignored.
            if (state.SubgraphStack.Count > 0)
            {
                state.SubgraphStack.Pop();
            }

            return;
        }

        var subgraphMatch = SubgraphRegex.Match(line);
        if (subgraphMatch.Success && line.StartsWith("subgraph", StringComparison.OrdinalIgnoreCase))
        {
            OpenSubgraph(state, subgraphMatch);
            return;
        }

        var styleMatch = StyleRegex.Match(line);
        if (styleMatch.Success)
        {
            var id = styleMatch.Groups["id"].Value;
            // Looks up nodes before subgraphs with the same id; an unknown id creates a node in
            // the current subgraph.
            var target = state.Nodes.TryGetValue(id, out var node)
                ? node.Style
                : state.Subgraphs.TryGetValue(id, out var subgraph) ? subgraph.Style : GetNode(state, id, null).Style;
            ApplyStyleProperties(target, styleMatch.Groups["props"].Value);
            return;
        }

        var classDefMatch = ClassDefRegex.Match(line);
        if (classDefMatch.Success)
        {
            foreach (var name in classDefMatch.Groups["names"].Value.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                // A later classDef of the same name replaces the earlier one.
                state.ClassDefs[name.Trim()] = classDefMatch.Groups["props"].Value;
            }

            return;
        }

        var classMatch = ClassAssignRegex.Match(line);
        if (classMatch.Success)
        {
            foreach (var id in classMatch.Groups["ids"].Value.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                // Ids are only recorded here; unknown ones are dropped in ApplyClasses.
                state.NodeClasses.Add((id.Trim(), classMatch.Groups["name"].Value));
            }

            return;
        }

        ParseChain(state, line);
    }

    private static void OpenSubgraph(ParseState state, Match match)
    {
        var id = match.Groups["id"].Success ? match.Groups["id"].Value.Trim() : string.Empty;
        var label = match.Groups["label"].Success ? CleanLabel(match.Groups["label"].Value) : string.Empty;
        var rest = match.Groups["rest"].Value.Trim();
        // "subgraph Backend services" has no id of its own: the whole title names it.
        if (!match.Groups["label"].Success && rest.Length > 0)
        {
            label = CleanLabel(id + " " + rest);
        }

        // The title becomes the id when there is no id, when the title has several words, or when
        // the id is quoted; "Backend services" is both id and label. Otherwise a counter name such
        // as "subgraph2" is used.
        if (id.Length == 0 || (!match.Groups["label"].Success && rest.Length > 0) || id.StartsWith('"'))
        {
            id = label.Length > 0 ? label : "subgraph" + state.Subgraphs.Count;
        }

        if (label.Length == 0)
        {
            label = CleanLabel(id);
        }

        // Reopening an id, without case, reuses that subgraph with its first label and order.
        if (!state.Subgraphs.TryGetValue(id, out var subgraph))
        {
            subgraph = new FlowchartSubgraph { Id = id, Label = label, Order = state.Subgraphs.Count };
            state.Subgraphs[id] = subgraph;
        }

        state.SubgraphStack.Push(subgraph);
    }

    /// <summary>
    /// A statement is "nodes (edge nodes)*", where nodes may be joined by "&amp;". Text that does
    /// not fit stops the chain; whatever was read before it is kept.
    /// </summary>
    private static void ParseChain(ParseState state, string line)
    {
        var position = 0;
        // A line that does not start with a node adds nothing.
        var previous = ReadNodeGroup(state, line, ref position);
        if (previous.Count == 0)
        {
            return;
        }

        while (position < line.Length)
        {
            // EdgeRegex is anchored with \G, so the arrow must follow the previous node with only
            // spaces between. "-- yes -->" puts "yes" in inline; "-->|no|" puts "no" in pipe.
            var edgeMatch = EdgeRegex.Match(line, position);
            if (!edgeMatch.Success)
            {
                return;
            }

            position = edgeMatch.Index + edgeMatch.Length;
            var next = ReadNodeGroup(state, line, ref position);
            if (next.Count == 0)
            {
                return;
            }

            var arrow = edgeMatch.Groups["arrow"].Value;
            // A |label| wins over an inline one.
            var label = edgeMatch.Groups["pipe"].Success
                ? edgeMatch.Groups["pipe"].Value
                : edgeMatch.Groups["inline"].Value;
            foreach (var from in previous)
            {
                foreach (var to in next)
                {
                    // Groups joined by "&" connect every pair: "A & B --> C & D" adds four edges.
                    // Only a ">" end or a "<" start counts as an arrow; "o" and "x" ends do not.
                    state.Edges.Add(new FlowchartEdge
                    {
                        From = from.Id,
                        To = to.Id,
                        Label = CleanLabel(label),
                        HasArrow = arrow.EndsWith('>') || arrow.StartsWith('<'),
                        IsDashed = arrow.Contains('.') || edgeMatch.Groups["open"].Value == "-.",
                    });
                }
            }

            // The target group is the source of the next edge, so "A --> B --> C" adds A→B and
            // B→C.
            previous = next;
        }
    }

    private static List<FlowchartNode> ReadNodeGroup(ParseState state, string line, ref int position)
    {
        var nodes = new List<FlowchartNode>();
        while (true)
        {
            var node = ReadNode(state, line, ref position);
            if (node is null)
            {
                return nodes;
            }

            nodes.Add(node);
            var ampersand = position;
            // Spaces before "&" are skipped; ReadNode's regex skips those after it.
            while (ampersand < line.Length && char.IsWhiteSpace(line[ampersand]))
            {
                ampersand++;
            }

            if (ampersand >= line.Length || line[ampersand] != '&')
            {
                return nodes;
            }

            position = ampersand + 1;
        }
    }

    private static FlowchartNode? ReadNode(ParseState state, string line, ref int position)
    {
        // Returns null without moving position when no id is there.
        var idMatch = NodeIdRegex.Match(line, position);
        if (!idMatch.Success)
        {
            return null;
        }

        var id = idMatch.Groups["id"].Value;
        position = idMatch.Index + idMatch.Length;
        string? label = null;
        var shape = FlowchartNodeShape.Rectangle;
        // The opener must follow the id directly, so "A [x]" stays a plain node and the chain
        // stops at "[x]". Openers share a prefix, and the first listed wins if its closer is
        // found: "[/x/]" is a parallelogram, and "[/x\]" is a trapezoid only when no "/]" follows.
        foreach (var (open, close, candidateShape) in Shapes)
        {
            if (string.CompareOrdinal(line, position, open, 0, open.Length) != 0)
            {
                continue;
            }

            // The first closer after the opener ends the label: "A[a]b]" gives label "a".
            var closeIndex = line.IndexOf(close, position + open.Length, StringComparison.Ordinal);
            if (closeIndex < 0)
            {
                // Without a closer the next shape is tried; if none fits, the node stays plain and
                // the opener stops the chain.
                continue;
            }

            label = CleanLabel(line[(position + open.Length)..closeIndex]);
            shape = candidateShape;
            position = closeIndex + close.Length;
            break;
        }

        // "A:::name" attaches a classDef to the node.
        if (string.CompareOrdinal(line, position, ":::", 0, 3) == 0)
        {
            var classStart = position + 3;
            var classEnd = classStart;
            // Class names take letters, digits, "_" and "-".
            while (classEnd < line.Length && (char.IsLetterOrDigit(line[classEnd]) || line[classEnd] is '_' or '-'))
            {
                classEnd++;
            }

            state.NodeClasses.Add((id, line[classStart..classEnd]));
            position = classEnd;
        }

        var node = GetNode(state, id, label);
        // A later mention with a shape replaces label and shape; a bare mention keeps them.
        if (label is not null)
        {
            node.Label = label;
            node.Shape = shape;
        }

        return node;
    }

    /// <summary>
    /// A node belongs to the innermost subgraph open where it first appears.
    /// </summary>
    private static FlowchartNode GetNode(ParseState state, string id, string? label)
    {
        // Ids match without case, so "a" and "A" are one node.
        if (state.Nodes.TryGetValue(id, out var node))
        {
            return node;
        }

        var subgraph = state.SubgraphStack.Count > 0 ? state.SubgraphStack.Peek() : null;
        // Order is the index of first appearance, used later to sort nodes.
        node = new FlowchartNode
        {
            Id = id,
            Label = label ?? id,
            Order = state.Nodes.Count,
            SubgraphId = subgraph?.Id,
        };
        state.Nodes[id] = node;
        subgraph?.NodeIds.Add(id);
        return node;
    }

    /// <summary>
    /// classDef colours go under an explicit "style" line: only properties the node has not set
    /// are taken from the class.
    /// </summary>
    private static void ApplyClasses(ParseState state)
    {
        // Classes for ids that are neither a node nor a subgraph are skipped and create nothing.
        foreach (var (id, className) in state.NodeClasses)
        {
            if (!state.ClassDefs.TryGetValue(className, out var props))
            {
                continue;
            }

            var target = state.Nodes.TryGetValue(id, out var node)
                ? node.Style
                : state.Subgraphs.TryGetValue(id, out var subgraph) ? subgraph.Style : null;
            if (target is null)
            {
                continue;
            }

            var fromClass = new FlowchartStyle();
            ApplyStyleProperties(fromClass, props);
            // Only unset properties are filled, so a style line always wins and the first class
            // applied to a node wins over later ones.
            target.FillColor ??= fromClass.FillColor;
            target.StrokeColor ??= fromClass.StrokeColor;
            target.TextColor ??= fromClass.TextColor;
            target.StrokeWidth ??= fromClass.StrokeWidth;
        }
    }

    private static void ApplyStyleProperties(FlowchartStyle style, string properties)
    {
        // Property names match without case; unknown names are ignored.
        foreach (var property in properties.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = property.IndexOf(':');
            // Entries with no ":" or starting with ":" are skipped.
            if (separator <= 0)
            {
                continue;
            }

            var name = property[..separator].Trim().ToLowerInvariant();
            var value = property[(separator + 1)..].Trim();
            switch (name)
            {
                case "fill":
                    style.FillColor = value;
                    break;
                case "stroke":
                    style.StrokeColor = value;
                    break;
                case "color":
                    style.TextColor = value;
                    break;
                case "stroke-width":
                    // "2px" gives 2 and "1.5px" gives 1.5 in any culture; unparsable values leave
                    // the width unchanged.
                    if (double.TryParse(value.Replace("px", string.Empty, StringComparison.OrdinalIgnoreCase),
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out var width))
                    {
                        style.StrokeWidth = width;
                    }

                    break;
            }
        }
    }

    private static string CleanLabel(string value)
    {
        // Trims spaces, quotes and backticks, and turns <br>, <br/> and <br /> into line breaks:
        // "\"Start<br/>here\"" gives "Start" and "here" on two lines.
        var label = value.Trim().Trim('"').Trim('`').Trim();
        return Regex.Replace(label, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
    }

    private sealed class ParseState
    {
        /// <summary>
        /// All id and class lookups ignore case.
        /// </summary>
        public Dictionary<string, FlowchartNode> Nodes { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<FlowchartEdge> Edges { get; } = [];
        public Dictionary<string, FlowchartSubgraph> Subgraphs { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Stack<FlowchartSubgraph> SubgraphStack { get; } = new();
        public Dictionary<string, string> ClassDefs { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<(string Id, string ClassName)> NodeClasses { get; } = [];
    }
}
