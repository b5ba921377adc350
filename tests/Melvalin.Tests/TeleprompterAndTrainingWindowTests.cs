using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Training;
using Melvalin.Avalonia.Views;

namespace Melvalin.Tests;

[Collection("UserData")]
public sealed class TeleprompterAndTrainingWindowTests
{
    [Fact]
    public Task TeleprompterShowsTheTextAndComesBackWhereItWasLeft() => HeadlessUi.Run(() =>
    {
        AppState.Config = JsonConfigStore.Load();
        var window = new TeleprompterWindow(false);
        window.Show();
        window.UpdatePrompterText("Индекс ускоряет поиск", startNewText: true);
        window.Position = new PixelPoint(120, 80);
        // The position is written at once, so the next window can read it when it is constructed.
        window.SaveBoundsNow();
        window.Close();

        // This window is never shown: its Position comes from the saved bounds at construction.
        var reopened = new TeleprompterWindow(false);

        // The text is read from the first window, after it has been closed.
        Assert.Contains(window.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Индекс ускоряет поиск");
        Assert.Equal(new PixelPoint(120, 80), reopened.Position);
        return Task.CompletedTask;
    });

    [Fact]
    public Task TrainingTourWalksThroughEveryStepAndFinishes() => HeadlessUi.Run(async () =>
    {
        var owner = new Window();
        owner.Show();
        var steps = TrainingSteps.GetSteps();
        var tour = new TrainingWindow(steps, owner);

        // The dialog task is awaited only after the clicks. It completes with true once the tour
        // finishes.
        var result = tour.ShowDialog<bool>(owner);
        Assert.Contains(tour.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == ChatWindow.Localization.TranslationManager.GetUiTranslation(steps[0].TextKey));
        var next = tour.GetLogicalDescendants().OfType<Button>().Last();
        // One click per step on the last button; the final click ends the tour.
        for (var i = 0; i < steps.Count; i++)
            next.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.True(await result);
        owner.Close();
    });
}
