namespace Melvalin.Avalonia.Chat;

/// <summary>
/// Unsupported is the zero value, so a model whose Kind is never set counts as Unsupported.
/// </summary>
internal enum UmlDiagramKind
{
    Unsupported,
    Class,
    Sequence,
    Flowchart,
}

/// <summary>
/// Message is the zero value, so a step created without a Kind is a message.
/// </summary>
internal enum UmlSequenceStepKind
{
    Message,
    Note,
}

/// <summary>
/// Result of parsing one diagram block. Only the lists of its kind are filled; an Unsupported
/// model keeps the source so the block can still be shown as text.
/// </summary>
internal sealed class UmlDiagramModel
{
    /// <summary>
    /// Kind is the only field that says which of the lists below hold data.
    /// </summary>
    public UmlDiagramKind Kind { get; init; }
    public string Language { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    /// <summary>
    /// The lists are get-only. A parser fills them in place, and every model starts with all of
    /// them empty.
    /// </summary>
    public List<UmlClassNode> Classes { get; } = [];
    public List<UmlRelation> Relations { get; } = [];
    public List<UmlParticipant> Participants { get; } = [];
    public List<UmlSequenceStep> SequenceSteps { get; } = [];
    public List<FlowchartNode> FlowchartNodes { get; } = [];
    public List<FlowchartEdge> FlowchartEdges { get; } = [];
    public List<FlowchartSubgraph> FlowchartSubgraphs { get; } = [];

    public static UmlDiagramModel Unsupported(string language, string source)
    {
        return new UmlDiagramModel { Kind = UmlDiagramKind.Unsupported, Language = language, Source = source };
    }
}

internal sealed class UmlClassNode
{
    public UmlClassNode(string name)
    {
        Name = name;
    }

    public string Name { get; }
    public string Annotation { get; set; } = string.Empty;
    public List<string> Members { get; } = [];
}

internal sealed class UmlParticipant
{
    public UmlParticipant(string id, string label)
    {
        Id = id;
        Label = label;
    }

    public string Id { get; }
    public string Label { get; }
}

internal sealed class UmlRelation
{
    public string From { get; init; } = string.Empty;
    public string To { get; init; } = string.Empty;
    public string Arrow { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public bool IsDashed { get; init; }
    public bool ArrowAtStart { get; init; }
}

internal sealed class UmlSequenceStep
{
    public UmlSequenceStepKind Kind { get; init; }
    public string From { get; init; } = string.Empty;
    public string To { get; init; } = string.Empty;
    public string Arrow { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
    public bool IsDashed { get; init; }
}

/// <summary>
/// Rectangle is the zero value, so a node whose Shape is never set is drawn as a rectangle.
/// </summary>
internal enum FlowchartNodeShape
{
    Rectangle,
    Rounded,
    Stadium,
    Subroutine,
    Cylinder,
    Circle,
    Asymmetric,
    Rhombus,
    Hexagon,
    Parallelogram,
    Trapezoid,
}

/// <summary>
/// Colours as written in the source ("#f9f", "red"); null leaves the category colour.
/// </summary>
internal sealed class FlowchartStyle
{
    public string? FillColor { get; set; }
    public string? StrokeColor { get; set; }
    public string? TextColor { get; set; }
    public double? StrokeWidth { get; set; }
}

internal sealed class FlowchartNode
{
    public string Id { get; init; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public FlowchartNodeShape Shape { get; set; }
    public int Order { get; init; }
    public string? SubgraphId { get; init; }
    /// <summary>
    /// Style always exists. A node with no styling keeps all four values null.
    /// </summary>
    public FlowchartStyle Style { get; } = new();
}

internal sealed class FlowchartEdge
{
    public string From { get; init; } = string.Empty;
    public string To { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public bool HasArrow { get; init; }
    public bool IsDashed { get; init; }
}

internal sealed class FlowchartSubgraph
{
    public string Id { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public int Order { get; init; }
    public FlowchartStyle Style { get; } = new();
    public List<string> NodeIds { get; } = [];
}
