using Melvalin.Avalonia.Chat;

namespace Melvalin.Tests;

public sealed class UmlDiagramParserTests
{
    [Fact]
    public void PlantUmlClassDiagramGivesClassesMembersAndRelations()
    {
        var model = UmlDiagramParser.Parse("""
            @startuml
            interface Shape
            class Circle {
              +radius: double
              +area(): double
            }
            Shape <|-- Circle
            Circle "1" *-- "many" Point : center
            @enduml
            """, "plantuml");

        Assert.Equal(UmlDiagramKind.Class, model.Kind);
        Assert.Equal("PlantUML", model.Language);
        // Expected in name order, not declaration order; Point counts as a class though only the
        // relation line names it.
        Assert.Equal(["Circle", "Point", "Shape"], model.Classes.Select(node => node.Name));
        Assert.Equal("interface", model.Classes.Single(node => node.Name == "Shape").Annotation);
        Assert.Equal(["+radius: double", "+area(): double"], model.Classes.Single(node => node.Name == "Circle").Members);
        var inheritance = model.Relations[0];
        // With the head written on the left, From and To keep source order and ArrowAtStart marks
        // the head.
        Assert.Equal(("Shape", "Circle", true), (inheritance.From, inheritance.To, inheritance.ArrowAtStart));
        var composition = model.Relations[1];
        // The quoted multiplicities stay out of From and To; the text after the colon becomes the
        // label.
        Assert.Equal(("Circle", "Point", "center"), (composition.From, composition.To, composition.Label));
    }

    [Fact]
    public void MermaidSequenceDiagramGivesParticipantsMessagesAndNotes()
    {
        var model = UmlDiagramParser.Parse("""
            sequenceDiagram
                participant C as Client
                C->>S: GET /items
                Note over C,S: TLS
                S-->>C: 200 OK
            """, "mermaid");

        Assert.Equal(UmlDiagramKind.Sequence, model.Kind);
        // The alias gives Client; undeclared S joins on first use, labelled by its id.
        Assert.Equal(["Client", "S"], model.Participants.Select(participant => participant.Label));
        // The note counts as a step between the two messages.
        Assert.Equal(3, model.SequenceSteps.Count);
        Assert.Equal(("C", "S", "GET /items", false), (model.SequenceSteps[0].From, model.SequenceSteps[0].To, model.SequenceSteps[0].Text, model.SequenceSteps[0].IsDashed));
        Assert.Equal(UmlSequenceStepKind.Note, model.SequenceSteps[1].Kind);
        Assert.True(model.SequenceSteps[2].IsDashed);
    }

    [Fact]
    public void MermaidFlowchartGivesShapesChainedEdgesSubgraphsAndStyles()
    {
        var model = UmlDiagramParser.Parse("""
            flowchart TD
                A[Start] --> B{Valid?}
                B -->|yes| C(Save) --> D
                B -- no --> A
                subgraph Storage [Data store]
                    D[(Postgres)]
                end
                style C fill:#f9f,stroke-width:3px
            """, "mermaid");

        Assert.Equal(UmlDiagramKind.Flowchart, model.Kind);
        Assert.Equal(["A", "B", "C", "D"], model.FlowchartNodes.Select(node => node.Id));
        Assert.Equal(FlowchartNodeShape.Rhombus, model.FlowchartNodes[1].Shape);
        // D's later bracketed definition supplies the label and shape.
        Assert.Equal("Postgres", model.FlowchartNodes[3].Label);
        Assert.Equal(FlowchartNodeShape.Cylinder, model.FlowchartNodes[3].Shape);
        // The chained line yields two edges, and the "-- no -->" form carries its label like
        // "-->|yes|".
        Assert.Equal(
            ["A>B:", "B>C:yes", "C>D:", "B>A:no"],
            model.FlowchartEdges.Select(edge => $"{edge.From}>{edge.To}:{edge.Label}"));
        Assert.All(model.FlowchartEdges, edge => Assert.True(edge.HasArrow));
        // D is first named outside the subgraph, so it stays at the top level.
        var storage = Assert.Single(model.FlowchartSubgraphs);
        Assert.Equal(("Storage", "Data store"), (storage.Id, storage.Label));
        Assert.Null(model.FlowchartNodes[3].SubgraphId);
        Assert.Equal(("#f9f", 3.0), (model.FlowchartNodes[2].Style.FillColor, model.FlowchartNodes[2].Style.StrokeWidth));
    }
}
