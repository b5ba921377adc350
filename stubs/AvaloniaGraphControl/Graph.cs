// Stand-in for the AvaloniaGraphControl package, which the package registry does not serve.
// Only the members the project calls: a graph is a list of edges plus a child-to-group map;
// laying it out and drawing it is left to the caller (Chat/FlowchartGraphView).
using System.Collections.Generic;

namespace AvaloniaGraphControl;

public class Graph
{
    public enum Orientations
    {
        Vertical,
        Horizontal,
    }

    public Orientations Orientation { get; set; } = Orientations.Vertical;

    public List<Edge> Edges { get; } = new();

    /// <summary>Maps a node (or group) to the group that contains it.</summary>
    public Dictionary<object, object> Parent { get; } = new();
}

public class Edge
{
    public enum Symbol
    {
        None,
        Arrow,
    }

    public Edge(object tail, object head, object? label = null, Symbol tailSymbol = Symbol.None, Symbol headSymbol = Symbol.Arrow)
    {
        Tail = tail;
        Head = head;
        Label = label;
        TailSymbol = tailSymbol;
        HeadSymbol = headSymbol;
    }

    public object Tail { get; }
    public object Head { get; }
    public object? Label { get; }
    public Symbol TailSymbol { get; }
    public Symbol HeadSymbol { get; }
}
