using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Tests;

public sealed class FlowchartGraphBuilderTests
{
    [Fact]
    public void ChartEdgesKeepArrowsAndUnconnectedNodesGetLayoutEdges()
    {
        var model = UmlDiagramParser.Parse("""
            flowchart LR
                subgraph Backend
                    Api[API] --> Db[(DB)]
                    Worker
                end
                Api --> Missing
                Lonely
            """, "mermaid");

        var graph = FlowchartGraphBuilder.Build(model, false);

        var edges = graph.Edges.Cast<FlowchartGraphEdge>().ToList();
        var chart = edges.Where(edge => !edge.IsLayoutOnly).Select(edge => $"{edge.From}>{edge.To}:{edge.HeadSymbol}").ToList();
        // Missing appears only as an edge target and still gets a chart edge.
        Assert.Equal(["Api>Db:Arrow", "Api>Missing:Arrow"], chart);
        var layout = edges.Where(edge => edge.IsLayoutOnly).Select(edge => $"{edge.From}>{edge.To}").ToList();
        // The group is tied to its first member and to its unconnected one; a node outside any
        // edge gets a self-loop.
        Assert.Equal(["Backend>Api", "Backend>Worker", "Lonely>Lonely"], layout);
        // Api, Db and Worker are in Backend; Missing and Lonely have no group.
        Assert.Equal(3, graph.Parent.Count);
        Assert.All(graph.Parent.Values, group => Assert.Equal("Backend", ((FlowchartGraphGroup)group).Id));
    }
}

public sealed class FinalDuplicateFilterTests
{
    [Fact]
    public void FinalRepeatingTheLastMessageOfItsSpeakerIsIgnored()
    {
        var last = new Dictionary<ChatRole, string> { [ChatRole.CANDIDATE] = "Hello", [ChatRole.INTERVIEWER] = "Tell me" };
        string Lookup(ChatRole role) => last.GetValueOrDefault(role, string.Empty);

        // Microphone finals are checked against CANDIDATE, speaker ones against INTERVIEWER; case
        // does not matter.
        Assert.True(FinalDuplicateFilter.ShouldIgnore("hello there", AudioSourceType.MICROPHONE, Lookup));
        Assert.False(FinalDuplicateFilter.ShouldIgnore("hello there", AudioSourceType.SPEAKER, Lookup));
        Assert.True(FinalDuplicateFilter.ShouldIgnore("Tell me more", AudioSourceType.SPEAKER, Lookup));
        // With no source there is no speaker to compare with, so nothing is ignored.
        Assert.False(FinalDuplicateFilter.ShouldIgnore("Tell me more", null, Lookup));
    }
}

/// <summary>
/// The shared user data and AppState make these tests run in one collection, never in parallel.
/// </summary>
[Collection("UserData")]
public sealed class CommonChatHistoryTests
{
    [Fact]
    public void LastHistoryIsTrimmedAfterContextClearWithoutTranslationsPlaceholdersOrDeleted()
    {
        AppState.RuntimeConfig = new RuntimeConfiguration { SttModel = SttModel.RU };
        var history = new CommonChatHistory();
        history.Add("old question", ChatRole.INTERVIEWER);
        // Messages before the context clear never come back.
        history.ClearContext();
        history.Add("first", ChatRole.INTERVIEWER);
        history.Add("перевод", ChatRole.TRANSLATE);
        var deleted = history.Add("removed", ChatRole.CANDIDATE);
        history.MarkDeleted(deleted);
        history.Add("second", ChatRole.CANDIDATE);
        history.Add(Avalonia.Const.REQUEST_ANSWER_PLACEHOLDER, ChatRole.ASSISTANT);
        history.Add("third", ChatRole.INTERVIEWER);

        var all = history.GetLastChatHistory(10).Select(message => message.Content);
        var lastTwo = history.GetLastChatHistory(2).Select(message => message.Content);

        // The translation, the placeholder and the deleted message are left out; a count of 2
        // keeps the newest two.
        Assert.Equal(["first", "second", "third"], all);
        Assert.Equal(["second", "third"], lastTwo);
    }
}

public sealed class UmlDiagramBlockViewTests
{
    [Fact]
    public Task DiagramZoomsWithCtrlWheelPansWithADragAndShowsTheHover() => HeadlessUi.Run(() =>
    {
        var block = new UmlDiagramBlockView("flowchart TD\n    A[Старт] --> B[Финиш]", "mermaid", 14, 0);
        var window = new Window { Content = block, Width = 500, Height = 400 };
        window.Show();
        var diagram = block.GetVisualDescendants().OfType<FlowchartGraphView>().Single();

        window.MouseWheel(new Point(100, 100), new Vector(0, 1), RawInputModifiers.Control);
        var zoomed = diagram.RenderTransform!.Value;
        // One Ctrl+wheel notch scales by 1.2.
        Assert.Equal(1.2, zoomed.M11, 3);
        window.MouseDown(new Point(100, 100), MouseButton.Left);
        window.MouseMove(new Point(140, 120), RawInputModifiers.LeftMouseButton);
        window.MouseUp(new Point(140, 120), MouseButton.Left);
        // A 40 by 20 drag moves the offset by exactly that, unscaled by the zoom.
        Assert.Equal((zoomed.M31 + 40, zoomed.M32 + 20), (diagram.RenderTransform.Value.M31, diagram.RenderTransform.Value.M32));

        window.MouseMove(new Point(150, 120));
        Assert.Equal(((ISolidColorBrush)CodeThemePalette.Get(0).HeaderForeground).Color, ((ISolidColorBrush)block.BorderBrush!).Color);
        window.Close();
        return Task.CompletedTask;
    });
}
