using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Melvalin.Avalonia.Views;

namespace Melvalin.Tests;

public sealed class DialogViewsTests
{
    [Fact]
    public Task MessageDialogShowsItsLinesAndOkClosesItWithTrue() => HeadlessUi.Run(async () =>
    {
        var owner = new Window();
        owner.Show();
        // "\\n" is a literal backslash and n, which the dialog turns into a line break.
        var dialog = MessageDialogWindow.CreateWithText("Внимание", "строка 1\\nстрока 2");

        // The dialog is shown first and awaited only after the OK click.
        var result = dialog.ShowDialog<bool>(owner);
        var text = dialog.FindControl<TextBlock>("MessageText")!;
        // The text is kept in Tag, not in Text.
        Assert.Equal("строка 1" + Environment.NewLine + "строка 2", text.Tag);
        dialog.FindControl<Button>("OkButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.True(await result);
        owner.Close();
    });

    [Fact]
    public Task ClipboardToastAppearsWithTheCopiedMessage() => HeadlessUi.Run(() =>
    {
        var toast = new ClipboardToastView();
        var window = new Window { Content = toast };
        window.Show();

        toast.ShowCopied();

        Assert.True(toast.IsVisible);
        Assert.Equal("Сообщение скопировано в буфер обмена", toast.MessageText);
        window.Close();
        return Task.CompletedTask;
    });
}
