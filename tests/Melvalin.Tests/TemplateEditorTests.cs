using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using ChatWindow.Localization;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;

namespace Melvalin.Tests;

[Collection("UserData")]
public sealed class TemplateEditorTests
{
    private static readonly StandInAccount Account = new("templates");

    [Fact]
    public Task TemplateAddedInTheEditorIsSavedToTheConfig() => HeadlessUi.Run(async () =>
    {
        var config = JsonConfigStore.Load();
        // The empty list is set only in memory. The control edits this same config object.
        config.SetList("Templates", new List<TemplateModel>());
        var owner = new Window();
        owner.Show();
        var control = new AssistantTemplatesSettingsControl(config, owner);

        // null opens the editor for a new template. The task is awaited after Save is clicked.
        var editing = control.EditAsync(null);
        var editor = Assert.Single(owner.OwnedWindows.OfType<TemplateEditorWindow>());
        editor.FindControl<TextBox>("NameTextBox")!.Text = "Собеседование Java";
        editor.FindControl<TextBox>("DescriptionTextBox")!.Text = "Я Java-разработчик";
        // The code "en" is saved as the language name checked below, not as the code.
        editor.FindControl<TextBox>("RecognizedTranslationLanguageTextBox")!.Text = "en";
        Click(editor, "Сохранить");
        await editing;

        var saved = Assert.Single(config.GetList<TemplateModel>("Templates"));
        Assert.Equal(("Собеседование Java", "Я Java-разработчик", "Английский"),
            (saved.Name, saved.Description, saved.RecognizedPhrasesTranslationLanguage));
        Assert.Equal(["Собеседование Java"], control.GetLogicalDescendants().OfType<ListBox>().Single().Items.OfType<string>());
        owner.Close();
    });

    [Fact]
    public Task TemplateWithoutNameIsNotSaved() => HeadlessUi.Run(() =>
    {
        var editor = new TemplateEditorWindow();
        editor.Show();
        editor.FindControl<TextBox>("DescriptionTextBox")!.Text = "описание";

        Click(editor, "Сохранить");

        Assert.True(editor.IsVisible);
        // With an empty name, Result stays null and the window stays open.
        Assert.Null(editor.Result);
        Assert.True(editor.FindControl<Border>("ErrorBorder")!.IsVisible);
        editor.Close();
        return Task.CompletedTask;
    });

    [Fact]
    public Task CvDescriptionComesFromTheAnswerServerOnlyWithASubscription() => Account.Run(async () =>
    {
        ServerUriManager.SetCurrentHost(StandInAccount.Host);
        AppState.UserId = Account.UserId!;
        var editor = new TemplateEditorWindow();
        await SubscriptionService.RefreshSubscriptionsAsync(AppState.UserId);
        // Without a subscription the call throws InvalidOperationException carrying the translated
        // message.
        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => editor.GenerateCvDescriptionAsync(Cv(), "cv.docx"));
        Assert.Equal(TranslationManager.GetUiTranslation("answer_impossible_no_subscription"), refusal.Message);

        // A 30-day subscription is granted, then refreshed so the client sees it before the second
        // call.
        await Account.SetSubscriptionAsync(30);
        await SubscriptionService.RefreshSubscriptionsAsync(AppState.UserId);
        Assert.Contains("Опыт: 5 лет Kotlin", await editor.GenerateCvDescriptionAsync(Cv(), "cv.docx"));
    });

    /// <summary>
    /// A minimal .docx: a zip holding only word/document.xml with one paragraph. leaveOpen keeps
    /// the stream usable once the archive is disposed.
    /// </summary>
    private static MemoryStream Cv()
    {
        var cv = new MemoryStream();
        using (var zip = new ZipArchive(cv, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            writer.Write("""<w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body><w:p><w:r><w:t>Опыт: 5 лет Kotlin</w:t></w:r></w:p></w:body></w:document>""");
        // Rewound so the reader starts at the zip's first byte.
        cv.Position = 0;
        return cv;
    }

    private static void Click(Window window, string text)
    {
        // The first button whose content equals the text is the one clicked.
        var button = window.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, text));
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }
}
