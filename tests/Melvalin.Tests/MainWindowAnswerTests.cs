using System.Net.Http.Json;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using ChatWindow.Localization;
using Melvalin.Avalonia;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;

using static Melvalin.Tests.HeadlessUi;
using static Melvalin.Tests.StandInAccount;

namespace Melvalin.Tests;

/// <summary>
/// The main window's answer jobs (typed question, knowledge and translate buttons, answer pages,
/// clear and scroll, clarifications, templates, notes), from the program's start with a saved
/// sign-in, through the stand-in server (stubs/start-server.sh). The run registers its own account
/// there; only these tests' calls to the stand-in's /stub endpoints give it a subscription or a
/// balance.
/// </summary>
[Collection("UserData")]
public sealed class MainWindowAnswerTests
{
    /// <summary>
    /// Every test in this class shares this one account, so each test sets the balance or
    /// subscription it relies on itself.
    /// </summary>
    private static readonly StandInAccount Account = new("answers");

    [Fact]
    public Task TypedQuestionIsAnsweredFromTheStreamWithCodeAndDiagramViews() => Run(async () =>
    {
        var window = await OpenMainWindowAsync();

        Ask(window, "Покажи код и диаграмма");

        await WaitUntilAsync(() => Markdown(window).Any(x => x.Contains("Вы спросили: «Покажи код и диаграмма»")));
        var code = await WaitForAsync(() => window.MessagesPanel.GetLogicalDescendants().OfType<CodeBlockView>().FirstOrDefault());
        // The code block appears before its stream has finished, so the test waits for its text
        // instead of asserting it at once.
        await WaitUntilAsync(() => code.RawText.Contains("question = \"Покажи код и диаграмма\""));
        await WaitForAsync(() => window.MessagesPanel.GetLogicalDescendants().OfType<UmlDiagramBlockView>().FirstOrDefault());
        // Sending a question empties the question line.
        Assert.Equal(string.Empty, window.QuestionInputTextBox.Text);
    });

    [Fact]
    public Task KnowledgeAndTranslateButtonsAnswerAndTranslateDuringASession() => Run(async () =>
    {
        // Recording needs a balance. The 600 is only checked as "spent from" in the session tests.
        await Account.SetBalanceAsync(600);
        var window = await OpenMainWindowAsync(config =>
        {
            config.Set("AudioSourceType", AudioSourceType.MICROPHONE);
            config.SetString("MicrophoneSource", "standin-microphone");
            config.SetString("MicrophoneSourceName", "Stand-in microphone");
            config.SetBool("KnowledgeEnabled", true);
            config.SetBool("ShowKnowledgeButton", true);
            config.Set("Templates", new[]
            {
                new TemplateModel { Name = "Перевод", Description = "Отвечай по-английски", RecognizedPhrasesTranslationLanguage = "Английский" }
            });
        });
        Assert.True(window.KnowledgeActionButton.IsVisible);
        // The button is shown because of the config, but it stays disabled until a session is
        // running.
        Assert.False(window.KnowledgeActionButton.IsEnabled);

        Click(window.MiniToggleStartButton);
        await WaitUntilAsync(() => ChatText(window).Contains("байт аудио за 2,0 с"));
        Assert.True(window.KnowledgeActionButton.IsEnabled && window.TranslateActionButton.IsEnabled);

        Click(window.KnowledgeActionButton);
        await WaitUntilAsync(() => Markdown(window).Any(x => x.Contains("Ответ по базе знаний.")));
        Click(window.TranslateActionButton);
        await WaitUntilAsync(() => ChatText(window).Contains("[Английский] получено"));

        Click(window.MiniToggleStartButton);
        // AppState is shared by the whole run, so the session is stopped before the next test
        // starts.
        await WaitUntilAsync(() => !AppState.SessionInProgress);
    });

    [Fact]
    public Task AnswerPagesClarificationClearAndScrollButtons() => Run(async () =>
    {
        var window = await OpenMainWindowAsync(config =>
        {
            // This replaces the FROM_DOWN default, because the configure callback runs after the
            // defaults.
            config.SetString("ChatDisplayDirection", "FROM_TOP");
            config.Set("AnswerClarifications", new[] { new AnswerClarificationModel { Title = "Ещё", PromptText = "Расскажи подробнее" } });
        });
        Ask(window, "Первый вопрос");
        var first = await WaitForAsync(() => AnswerBubble(window, "«Первый вопрос». Сообщений в истории: 0."));
        // This gives the first answer time to join the history, so the second request counts 2
        // messages.
        await Task.Delay(500);
        Ask(window, "Второй вопрос");
        var second = await WaitForAsync(() => AnswerBubble(window, "«Второй вопрос». Сообщений в истории: 2."));
        await Task.Delay(500);
        // The back button becomes enabled only once there is an older page to go back to.
        await WaitUntilAsync(() => window.AnswerHistoryBackButton.IsEnabled);

        // Only one answer page is shown at a time: paging hides the others.
        Click(window.AnswerHistoryBackButton);
        Assert.True(first.IsVisible);
        Assert.False(second.IsVisible);
        Assert.True(window.AnswerHistoryForwardButton.IsEnabled);
        Click(window.AnswerHistoryForwardButton);
        Assert.True(second.IsVisible);
        Assert.False(first.IsVisible);

        // Exactly one clarification is configured. Its PromptText is sent as the question, which
        // is why the echo shows "Расскажи подробнее" with 4 messages.
        Click(Assert.Single(window.AnswerClarificationsPanel.Children.OfType<Button>()));
        await WaitForAsync(() => AnswerBubble(window, "«Расскажи подробнее». Сообщений в истории: 4."));
        // The answer joins the history just after its last words are shown.
        await Task.Delay(500);

        // Clearing the context resets the history count to 0 but leaves the chat bubbles in place.
        Click(window.ClearContextButton);
        Ask(window, "После очистки");
        await WaitForAsync(() => AnswerBubble(window, "«После очистки». Сообщений в истории: 0"));

        // The view is moved to the top so the button has some distance to scroll.
        window.ChatScrollViewer.Offset = default;
        Click(window.ScrollToBottomButton);
        // The 1-pixel slack allows for layout rounding at the bottom edge.
        await WaitUntilAsync(() => window.ChatScrollViewer.Offset.Y >= window.ChatScrollViewer.Extent.Height - window.ChatScrollViewer.Viewport.Height - 1);

        Click(window.ClearChatButton);
        // Clearing the chat removes the bubbles and their pages, so there is nothing to page back
        // to.
        Assert.DoesNotContain("Вы спросили", string.Concat(Markdown(window)));
        Assert.False(window.AnswerHistoryBackButton.IsEnabled);
    });

    [Fact]
    public Task TemplateListsShowTheConfigTemplatesAndTheChoiceGoesIntoTheNextRequest() => Run(async () =>
    {
        var window = await OpenMainWindowAsync(config =>
        {
            config.Set("Templates", new[]
            {
                new TemplateModel { Name = "Java", Description = "Отвечай как Java-разработчик" },
                new TemplateModel { Name = "Python", Description = "Отвечай как Python-разработчик" }
            });
            config.SetInt("SelectedAssistantTemplateIndex", 0);
        });
        Assert.Equal(["Java", "Python"], window.MiniTemplateComboBox.Items.Cast<string>());
        Assert.Equal(["Java", "Python"], window.TemplateComboBox.Items.Cast<string>());

        // Changing the mini list alone must update the main list and the saved config.
        window.MiniTemplateComboBox.SelectedIndex = 1;

        Assert.Equal(1, window.TemplateComboBox.SelectedIndex);
        Assert.Equal(1, JsonConfigStore.Load().GetInt("SelectedAssistantTemplateIndex", 0));
        Ask(window, "Что такое GIL");
        await WaitUntilAsync(() => Markdown(window).Any(x => x.Contains("Шаблон: «Отвечай как Python-разработчик»")));
    });

    [Fact]
    public Task NotesTabTakesTypedTextAndKeepsItAfterRestart() => Run(async () =>
    {
        var window = await OpenMainWindowAsync();
        // The notes start empty, so the text read after the restart can only be what this test
        // typed.
        NotesStore.Save(string.Empty);
        // Meta switches tabs on macOS, and Control does so everywhere else.
        var switchTab = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;

        PressKey(window, Key.Tab, switchTab);
        Assert.True(window.NotesPanel.IsVisible);
        Assert.False(window.ChatDragPanel.IsVisible);
        // Focus reaches the editor after the tab switch, so the test waits for it.
        await WaitUntilAsync(() => window.NotesEditor.IsFocused);
        window.KeyTextInput("Спросить про отпуск");
        PressKey(window, Key.Tab, switchTab);
        Assert.True(window.ChatDragPanel.IsVisible);
        // Leaving the notes tab makes the editor read-only.
        Assert.True(window.NotesEditor.IsReadOnly);
        window.Close();

        // A fresh window shows that the notes were saved, not just kept in memory.
        var restarted = await OpenMainWindowAsync();
        PressKey(restarted, Key.Tab, switchTab);
        Assert.Equal("Спросить про отпуск", restarted.NotesEditor.Text);
    });

    [Fact]
    public void TemplateChoiceOutsideTheListIsIgnoredAndAStaleIndexFallsBackToTheFirst()
    {
        AppState.Config = JsonConfigStore.Load();
        var config = new RuntimeConfiguration
        {
            Templates = [new TemplateModel { Name = "A" }, new TemplateModel { Name = "B" }],
            SelectedAssistantTemplateIndex = 1
        };
        var provider = new RuntimeTemplateProvider(config);

        // Index 5 is outside the two templates, so the selection stays on "B".
        provider.SelectTemplate(5);
        Assert.Equal("B", provider.GetSelectedTemplateModel().Name);

        // A stale index set directly in the config falls back to the first template.
        config.SelectedAssistantTemplateIndex = 7;
        Assert.Equal("A", provider.GetSelectedTemplateModel().Name);
        // With no templates, the provider still returns a model, and its name is empty.
        Assert.Equal(string.Empty, new RuntimeTemplateProvider(new RuntimeConfiguration()).GetSelectedTemplateModel().Name);
    }

    [Fact]
    public Task AnAutomaticAnswerWhileReadingAnOlderPageKeepsThatPageAndOffersTheLatest() => HeadlessUi.Run(async () =>
    {
        var messages = new StackPanel();
        var scroll = new ScrollViewer { Content = messages };
        var host = new Window { Content = scroll, Width = 600, Height = 400 };
        host.Show();
        // The handler is built directly, with no main window, to check page navigation on its own.
        var chat = new AvaloniaChatMessageHandler(messages, scroll, new RuntimeConfiguration { ChatDisplayDirection = ChatDisplayDirection.FROM_TOP });

        var first = chat.BeginAnswerMessage(Const.REQUEST_ANSWER_PLACEHOLDER, manualRequest: true)!;
        chat.BeginAnswerMessage(Const.REQUEST_ANSWER_PLACEHOLDER, manualRequest: true);
        // Paging back by hand to page 1 of 2 does not raise CanGoLatest. Only the automatic answer
        // below does.
        chat.ShowPreviousAnswerPage();
        Assert.False(chat.GetAnswerPageNavigationState().CanGoLatest);

        // The automatic answer adds page 3 but leaves the reader on page 1 and offers the latest
        // page instead.
        var automatic = chat.BeginAnswerMessage(Const.REQUEST_ANSWER_PLACEHOLDER, automaticRequest: true)!;
        var state = chat.GetAnswerPageNavigationState();
        Assert.Equal((1, 3, true), (state.PageNumber, state.PageCount, state.CanGoLatest));
        Assert.True(first.IsVisible);
        Assert.False(automatic.IsVisible);

        chat.ShowLatestAnswerPage();
        Assert.Equal(3, chat.GetAnswerPageNavigationState().PageNumber);
        Assert.True(automatic.IsVisible);
        host.Close();
        // This keeps the lambda asynchronous for HeadlessUi.Run.
        await Task.CompletedTask;
    });

    [Fact]
    public Task AiModelAndKeyProtectionHotkeysChooseTheModelAndToggleTheProtection() => Run(async () =>
    {
        // The hotkey store is user data shared with other tests, so it is restored in the finally
        // block.
        var saved = HotkeysConfigStore.Load();
        var protection = SettingsWindow.ModifierProtectionHotkeys[0];
        // Any saved entry with the protection's id is dropped first, so the id appears only once.
        HotkeysConfigStore.Save([.. saved.Where(x => x.Id != protection.HotkeyActionId),
            new HotkeyActionConfig(AiModelHotkeyActions.CreateActionId("GPT_5_4", "medium"), AiModelHotkeyActions.Category, "GPT_5_4", "Ctrl+F11"),
            new HotkeyActionConfig(protection.HotkeyActionId, protection.Category, protection.DisplayName, "Ctrl+F12")]);
        try
        {
            var window = await OpenMainWindowAsync(config =>
            {
                config.SetBool("ShowAnswerModelChangeToast", true);
                // Protection starts off, so Ctrl+F12 has to turn it on.
                config.SetBool(protection.ConfigKey, false);
            });

            // The hotkeys are loaded just after the window opens; choosing the model again changes nothing.
            await WaitUntilAsync(() =>
            {
                PressKey(window, Key.F11, KeyModifiers.Control);
                return AppState.RuntimeConfig.AiModel == "GPT_5_4";
            });
            // The effort "medium" comes from the action id the hotkey was created with.
            Assert.Equal(("GPT_5_4", "medium"), (JsonConfigStore.Load().GetString("AiModel", ""), AppState.RuntimeConfig.AiModelEffort));
            Assert.Equal("Модель ИИ: GPT_5_4 / medium", window.ClipboardToast.GetLogicalDescendants().OfType<TextBlock>().Single().Text);
            PressKey(window, Key.F12, KeyModifiers.Control);
            await WaitUntilAsync(() => JsonConfigStore.Load().GetBool(protection.ConfigKey, false));
        }
        finally
        {
            HotkeysConfigStore.Save(saved);
        }
    });

    [Fact]
    public Task AScreenshotSentForAnAnswerIsSavedAndShowsInTheSessionHistory() => Run(async () =>
    {
        var window = await OpenMainWindowAsync(config =>
        {
            config.SetBool("SaveScreenShots", true);
            // With no directory set, the shot goes under UserDataPaths.ScreenshotsDirectory, which
            // is the path the history file is checked for.
            config.SetString("ScreenshotDirectory", string.Empty);
        });

        Click(window.MiniScreenshotButton);
        await WaitUntilAsync(() => ChatText(window).Contains("Получено снимков экрана:"));
        // The history file is written once the answer has joined the history.
        await WaitUntilAsync(() => Directory.Exists(UserDataPaths.ChatHistoryDirectory) && Directory.GetFiles(UserDataPaths.ChatHistoryDirectory).Any(file => File.ReadAllText(file).Contains(UserDataPaths.ScreenshotsDirectory)));

        // The history is opened for today, the day the shot was sent.
        await SessionHistoryWindowService.OpenAsync(window, sessionDate: DateOnly.FromDateTime(DateTime.Now));
        var history = Assert.Single(window.OwnedWindows.OfType<SessionHistoryWindow>());
        await WaitForAsync(() => history.GetVisualDescendants().OfType<SessionHistoryScreenshotView>().FirstOrDefault());
    });

    [Fact]
    public Task AnswersGoToTelegramAlwaysOrOnlyWhileTheWindowIsHidden() => HeadlessUi.Run(() =>
    {
        AppState.Config = JsonConfigStore.Load();
        AppState.RuntimeConfig = new RuntimeConfiguration();
        AppState.Config.SetBool("SendAnswersToTelegram", true);
        bool SentToTelegram(string mode)
        {
            AppState.Config.SetString("SendAnswersToTelegramMode", mode);
            var payload = AnswerRequestPayloadBuilder.BuildPayload(new RuntimeTemplateProvider(AppState.RuntimeConfig), "Вопрос", true, false, [], false, false, false, null, true, false);
            // Only the sendToTelegram flag of the built payload is checked.
            return JsonDocument.Parse(payload).RootElement.GetProperty("sendToTelegram").GetBoolean();
        }

        Assert.True(SentToTelegram("ALWAYS"));
        // The tests' application has no main window that could be hidden.
        Assert.False(SentToTelegram("WHEN_HIDDEN"));
        return Task.CompletedTask;
    });

    [Fact]
    public Task TheChatKeepsFollowingLongAnswersPlacedByItsOwnScrolling() => HeadlessUi.Run(async () =>
    {
        var messages = new StackPanel();
        // The tests' application has no theme: the viewer gets the presenter that scrolls.
        var scroll = new ScrollViewer { Content = messages, Template = new FuncControlTemplate<ScrollViewer>((viewer, scope) => new ScrollContentPresenter { Name = "PART_ContentPresenter", [!ContentPresenter.ContentProperty] = viewer[!ContentControl.ContentProperty] }.RegisterInNameScope(scope)) };
        var host = new Window { Content = scroll, Width = 600, Height = 400 };
        host.Show();
        var chat = new AvaloniaChatMessageHandler(messages, scroll, new RuntimeConfiguration());

        Border? answer = null;
        for (var number = 1; number <= 4; number++)
        {
            answer = chat.BeginAnswerMessage(Const.REQUEST_ANSWER_PLACEHOLDER)!;
            chat.UpdateMessage(answer, string.Join("\n\n", Enumerable.Range(1, 20).Select(line => $"Ответ {number}, абзац {line}.")), false, ChatRole.ASSISTANT);
            // Ten forced render ticks, 20 ms apart, per answer let layout and the handler's own
            // scrolling run between answers.
            for (var frame = 0; frame < 10; frame++)
            {
                AvaloniaHeadlessPlatform.ForceRenderTimerTick();
                await Task.Delay(20);
            }
        }

        // The newest answer is placed in the view (its start at the configured height), not left below it.
        Assert.InRange(answer!.TranslatePoint(default, scroll)!.Value.Y, 0, scroll.Viewport.Height);
        host.Close();
    });

    /// <summary>Each test gets a subscription, and leaves no window open, no user signed in and nothing paid.</summary>
    /// <summary>Runs a test with the run's account holding a subscription.</summary>
    private static Task Run(Func<Task> test) => Account.Run(async () =>
    {
        // Answers are refused without a subscription (see ShotAnswerWithoutSubscriptionIsRefused),
        // so every test here starts with one.
        await Account.SetSubscriptionAsync(30);
        await test();
    });

    /// <summary>Starts the program with the chat and templates these tests expect.</summary>
    private static Task<MainWindow> OpenMainWindowAsync(Action<JsonConfigStore>? configure = null) => Account.OpenMainWindowAsync(config =>
    {
        config.SetString("ChatDisplayDirection", "FROM_DOWN");
        config.Set("SttModel", SttModel.MULTI_LANG_STREAM);
        // Empty lists keep templates and clarifications left in the user data out of these tests'
        // buttons and requests.
        config.Set("Templates", Array.Empty<TemplateModel>());
        config.Set("AnswerClarifications", Array.Empty<AnswerClarificationModel>());
        configure?.Invoke(config);
    });

    /// <summary>Types a question into the question line and sends it with Enter.</summary>
    private static void Ask(MainWindow window, string question)
    {
        window.QuestionInputTextBox.Text = question;
        // Enter on the question line is what sends the question.
        window.QuestionInputTextBox.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
    }

    private static IEnumerable<string> Markdown(MainWindow window) =>
        window.MessagesPanel.GetLogicalDescendants().OfType<MarkdownChatMessageView>().Select(x => x.RawText).ToList();

    private static Border? AnswerBubble(MainWindow window, string text) =>
        window.MessagesPanel.Children.OfType<Border>().FirstOrDefault(x => x.Child is MarkdownChatMessageView view && view.RawText.Contains(text));
}
