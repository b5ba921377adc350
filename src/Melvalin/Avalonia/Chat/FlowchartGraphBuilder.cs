/*
 * Turns a parsed flowchart model into a vertically oriented graph for the graph control. Nodes and
 * subgraph groups are wrapped and indexed by id, ignoring case, and each node is attached to its
 * group through the graph's parent map. Model edges become drawn edges. Extra layout-only edges
 * are then added so that every group and every node takes part in at least one edge: from a group
 * to its members, or a self-loop for a node left alone. Each edge records its endpoint ids and
 * whether it is layout-only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AvaloniaGraphControl;

namespace Melvalin.Avalonia.Chat;

internal static class FlowchartGraphBuilder
{
    public static Graph Build(UmlDiagramModel model, bool useDarkDiagramStyle)
    {
        var graph = new Graph
        {
            Orientation = Graph.Orientations.Vertical
        };
        // Nodes are keyed by id without regard to case, so edge endpoints and subgraph member ids
        // match however they are cased; ToDictionary throws if two ids differ only by case.
        var nodes = model.FlowchartNodes
            .OrderBy(node => node.Order)
            .Select(node => new FlowchartGraphNode(node, useDarkDiagramStyle))
            .ToDictionary(node => node.Id, StringComparer.OrdinalIgnoreCase);
        var groups = model.FlowchartSubgraphs
            .OrderBy(group => group.Order)
            .Select(group => new FlowchartGraphGroup(group, useDarkDiagramStyle))
            .ToDictionary(group => group.Id, StringComparer.OrdinalIgnoreCase);
        // Holds the id of every node that some edge already reaches, so the later passes add
        // layout edges only where they are needed.
        var connectedNodeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var node in nodes.Values)
        {
            if (!string.IsNullOrWhiteSpace(node.SubgraphId) && groups.TryGetValue(node.SubgraphId, out var group))
                graph.Parent[node] = group;
        }

        // An edge that names an unknown id at either end is skipped without an error.
        foreach (var edge in model.FlowchartEdges)
        {
            if (nodes.TryGetValue(edge.From, out var from) &&
                nodes.TryGetValue(edge.To, out var to))
            {
                // A blank label gives a null label, so the edge has no label object at all.
                FlowchartGraphEdgeLabel? label = string.IsNullOrWhiteSpace(edge.Label)
                    ? null
                    : new FlowchartGraphEdgeLabel(edge.Label, from.Id, to.Id);
                graph.Edges.Add(new FlowchartGraphEdge(
                    from,
                    to,
                    label,
                    false,
                    Edge.Symbol.None,
                    edge.HasArrow ? Edge.Symbol.Arrow : Edge.Symbol.None));
                connectedNodeIds.Add(from.Id);
                connectedNodeIds.Add(to.Id);
            }
        }

        foreach (var group in groups.Values)
        {
            var sourceSubgraph = model.FlowchartSubgraphs.FirstOrDefault(subgraph =>
                subgraph.Id.Equals(group.Id, StringComparison.OrdinalIgnoreCase));

            var groupNodes = sourceSubgraph?.NodeIds
                .Select(id => nodes.TryGetValue(id, out var node) ? node : null)
                .Where(node => node != null)
                .Cast<FlowchartGraphNode>()
                .OrderBy(node => node.Order)
                .ToList();

            // A group whose member ids resolve to no node gets no edge.
            if (groupNodes == null || groupNodes.Count == 0)
                continue;

            // The first member by Order always gets an edge from the group, even if it is already
            // connected; later members get one only if no edge reaches them yet. For example, with
            // members A(1), B(2), C(3) and a model edge B→X, the edges added are group→A and
            // group→C.
            AddLayoutEdge(graph, group, groupNodes[0]);
            connectedNodeIds.Add(groupNodes[0].Id);

            foreach (var node in groupNodes.Where(node => !connectedNodeIds.Contains(node.Id)))
            {
                AddLayoutEdge(graph, group, node);
                connectedNodeIds.Add(node.Id);
            }
        }

        // A node still without any edge gets a self-loop, so it too takes part in an edge.
        foreach (var node in nodes.Values.Where(node => !connectedNodeIds.Contains(node.Id)))
            AddLayoutEdge(graph, node, node);

        return graph;
    }

    /// <summary>
    /// Layout edges have an empty label, no end symbols and IsLayoutOnly set, which separates them
    /// from edges that come from the model.
    /// </summary>
    private static void AddLayoutEdge(Graph graph, object from, object to)
    {
        graph.Edges.Add(new FlowchartGraphEdge(
            from,
            to,
            string.Empty,
            true,
            Edge.Symbol.None,
            Edge.Symbol.None));
    }
}

internal sealed class FlowchartGraphEdge : Edge
{
    public FlowchartGraphEdge(
        object tail,
        object head,
        object label,
        bool isLayoutOnly,
        Symbol tailSymbol,
        Symbol headSymbol)
        : base(tail, head, label, tailSymbol, headSymbol)
    {
        IsLayoutOnly = isLayoutOnly;
        From = GetEndpointId(tail);
        To = GetEndpointId(head);
    }

    public bool IsLayoutOnly { get; }
    public string From { get; }
    public string To { get; }

    /// <summary>
    /// Gives the node or group id for the known wrapper types; for any other object it uses
    /// ToString, or empty if that returns null.
    /// </summary>
    private static string GetEndpointId(object value)
    {
        return value switch
        {
            FlowchartGraphNode node => node.Id,
            FlowchartGraphGroup group => group.Id,
            _ => value.ToString() ?? string.Empty
        };
    }
}
