using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Melvalin.Avalonia.Views;

namespace Melvalin.Tests;

public sealed class ReturnActionWindowTests
{
    [Fact]
    public Task ReturnStripAsksToReturnOnceAndToCloseTheProgram() => HeadlessUi.Run(() =>
    {
        var anchor = new Window { Width = 800, Height = 500 };
        anchor.Show();
        var strip = ReturnActionWindow.CreateProgramReturn();
        int returns = 0, closes = 0;
        strip.ReturnRequested += (_, _) => returns++;
        strip.CloseProgramRequested += (_, _) => closes++;
        strip.PlaceAtBottom(anchor);
        strip.Show();

        var buttons = strip.GetLogicalDescendants().OfType<Button>().ToList();
        buttons[0].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The second click on the return button does not raise ReturnRequested again.
        buttons[0].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        buttons[1].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.Equal((1, 1), (returns, closes));
        // Against the 800-wide anchor, the strip is 400 wide.
        Assert.Equal(400, strip.Width);
        strip.Close();
        anchor.Close();
        return Task.CompletedTask;
    });
}
