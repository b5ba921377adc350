using System.Net.Http.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;

using static Melvalin.Tests.HeadlessUi;

namespace Melvalin.Tests;

/// <summary>
/// The settings window as a user works it: a section opened from the navigation, its controls
/// changed, OK or Cancel pressed, and the config read back (or the window opened again).
/// </summary>
[Collection("UserData")]
public sealed class SettingsWindowTests
{
    /// <summary>
    /// ServerUriManager is pointed at this host, and the tests send their direct HTTP calls to the
    /// same host.
    /// </summary>
    private const string Host = "https://api.melvalin.com";

    /// <summary>
    /// The config is reloaded from disk each time, so a window opened again shows what the previous
    /// window saved.
    /// </summary>
    private static SettingsWindow Open()
    {
        ServerUriManager.SetCurrentHost(Host);
        AppState.UserId = "1";
        AppState.Config = JsonConfigStore.Load();
        var window = new SettingsWindow();
        window.Show();
        return window;
    }

    /// <summary>
    /// This assumes the navigation click replaces ContentHost's content synchronously; the returned
    /// control is whatever the host holds right after the click.
    /// </summary>
    private static Control Section(SettingsWindow window, string tag)
    {
        Click(window.FindControl<StackPanel>("NavPanel")!.Children.OfType<Button>().Single(b => Equals(b.Tag, tag)));
        return (Control)window.FindControl<ContentControl>("ContentHost")!.Content!;
    }

    private static void Ok(SettingsWindow window) => Click(window.FindControl<Button>("OkButton")!);

    private static IEnumerable<T> All<T>(Control root) => root.GetLogicalDescendants().OfType<T>();

    private static CheckBox Check(Control root, string text) => All<CheckBox>(root).First(c => Equals(c.Content, text));

    private static Button ButtonWith(Control root, string text) => All<Button>(root).First(b => Equals(b.Content, text));

    /// <summary>
    /// The combo is found by one of the option values it offers, whatever it has selected. The
    /// first combo that offers the value wins.
    /// </summary>
    private static ComboBox ComboWith(Control root, string value)
        => All<ComboBox>(root).First(c => c.Items.OfType<Option>().Any(o => o.Value == value));

    private static void Select(ComboBox combo, string value) => combo.SelectedItem = combo.Items.OfType<Option>().First(o => o.Value == value);

    /// <summary>
    /// Waits up to 200 rounds of 25 ms, about five seconds. Dispatcher jobs run each round so async
    /// UI continuations get to finish. The final assert turns a timeout into a failure.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }

        Assert.True(condition());
    }

    /// <summary>
    /// Only KeyDown is raised on the target; no KeyUp follows.
    /// </summary>
    private static void Press(Control target, Key key, KeyModifiers modifiers)
        => target.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = modifiers });

    [Fact]
    public Task BalanceShowsNoSubscriptionAndACouponIsRefused() => HeadlessUi.Run(async () =>
    {
        // The stand-in grants subscriptions only at a test's call; this one takes it away.
        using (var http = new HttpClient())
            (await http.PostAsJsonAsync(Host + "/stub/subscription", new { email = "user@example.com", days = 0 })).EnsureSuccessStatusCode();
        var window = Open();
        // Balance is what the window shows on opening, so no navigation click is made.
        var balance = (Control)window.FindControl<ContentControl>("ContentHost")!.Content!;
        await WaitUntil(() => All<TextBlock>(balance).Any(t => t.Text == "Нет подписки"));

        Click(ButtonWith(balance, "Приобрести"));
        await WaitUntil(() => window.OwnedWindows.Count == 1);
        var prompt = window.OwnedWindows[0];
        All<TextBox>((Control)prompt.Content!).Single().Text = "FREE-MONTH";
        Click(ButtonWith((Control)prompt.Content!, "ОК") ?? throw new InvalidOperationException());
        await WaitUntil(() => window.OwnedWindows.OfType<MessageDialogWindow>().Any());
        window.OwnedWindows.OfType<MessageDialogWindow>().Single().Close();
        await WaitUntil(() => All<TextBlock>(balance).Any(t => t.Text == "Купон не применен"));
        window.Close();
    });

    [Fact]
    public Task GeneralSavesTheModelTheMirrorRateAndLinksTelegram() => HeadlessUi.Run(async () =>
    {
        var window = Open();
        var general = Section(window, "General");
        var model = All<ComboBox>(general).First(c => c.Classes.Contains("ai-model-combo"));
        // The model list arrives asynchronously. The combo counts as loaded only once it is
        // enabled and holds more than one item.
        await WaitUntil(() => model.IsEnabled && model.ItemCount > 1);
        var picked = model.Items.OfType<AiModelDto>().Last();
        model.SelectedItem = picked;
        // 45 is typed here, but 30 is what the config holds afterwards.
        All<TextBox>(general).First(t => t.Watermark as string == "FPS").Text = "45";

        // The stored link is fetched when the section opens; typing starts after it has arrived.
        for (var i = 0; i < 40; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(25); }
        // A link left by an earlier run is removed first, so the connect button is offered.
        if (All<TextBlock>(general).Any(t => t.Text == "✓"))
        {
            Click(ButtonWith(general, "Отключить"));
            await WaitUntil(() => All<TextBlock>(general).Any(t => t.Text == "✖"));
        }

        // The Telegram box is found only by its width of 180, so a layout change breaks this
        // lookup.
        var telegram = All<TextBox>(general).First(t => t.Width == 180);
        telegram.Text = "tester_bot_user";
        Click(ButtonWith(general, "Подключить"));
        await WaitUntil(() => All<TextBlock>(general).Any(t => t.Text == "✓"));
        Ok(window);

        var config = JsonConfigStore.Load();
        Assert.Equal((picked.TechnicalName, 30), (config.GetString("AiModel", ""), config.GetInt("MouseCursorProtectionMirrorFps", 0)));
        // After reopening, the linked name shows in a disabled box. The test then unlinks so the
        // next run starts unlinked.
        window = Open();
        general = Section(window, "General");
        await WaitUntil(() => All<TextBox>(general).Any(t => t.Text == "tester_bot_user" && !t.IsEnabled));
        Click(ButtonWith(general, "Отключить"));
        await WaitUntil(() => All<TextBlock>(general).Any(t => t.Text == "✖"));
        window.Close();
    });

    [Fact]
    public Task AiModelHotkeyDialogBindsAGestureToTheModel() => HeadlessUi.Run(async () =>
    {
        var window = Open();
        Click(ButtonWith(Section(window, "Hotkeys"), "Горячие клавиши для ИИ моделей"));
        await WaitUntil(() => window.OwnedWindows.Count == 1);
        var dialog = (Control)window.OwnedWindows[0].Content!;
        var hotkeyBox = All<TextBox>(dialog).Single();
        Press(hotkeyBox, Key.F7, KeyModifiers.Control);
        Click(ButtonWith(dialog, "Добавить"));

        // The gesture is already in the hotkey store after "Добавить", with no OK pressed.
        var saved = HotkeysConfigStore.Load().Single(a => a.Gesture == "Ctrl+F7");
        Assert.True(AiModelHotkeyActions.IsActionId(saved.Id));
        Assert.Contains("Спросить модель 1", All<TextBlock>(dialog).Select(t => t.Text));
        Assert.Contains("Удалить", All<TextBlock>(dialog).Select(t => t.Text));
        window.OwnedWindows[0].Close();
        window.Close();
    });

    [Fact]
    public Task TemplatesSectionListsTheAssistantTemplates() => HeadlessUi.Run(() =>
    {
        var config = JsonConfigStore.Load();
        // This is written to disk before Open, because Open reloads the config from disk.
        config.SetList("Templates", new List<TemplateModel> { new() { Name = "Собеседование" } });
        config.Save();
        var window = Open();

        var templates = All<AssistantTemplatesSettingsControl>(Section(window, "Templates")).Single();

        Assert.Equal(["Собеседование"], All<ListBox>(templates).Single().Items.OfType<string>());
        window.Close();
        return Task.CompletedTask;
    });

    [Fact]
    public Task SpeechModelPeriodIsKeptWithinItsRange() => HeadlessUi.Run(() =>
    {
        var window = Open();
        var stt = Section(window, "SttModel");
        Select(ComboWith(stt, "MULTI_LANG"), "MULTI_LANG");
        Select(ComboWith(stt, "BY_PERIOD"), "BY_PERIOD");
        // The period box is matched by its text "12" or by being visible with width 100. 45 is
        // above the range and is saved as 30.
        All<TextBox>(stt).First(t => t.Text == "12" || t.IsVisible && t.Width == 100).Text = "45";
        Ok(window);

        var config = JsonConfigStore.Load();
        Assert.Equal(("MULTI_LANG", "BY_PERIOD", 30), (config.GetString("SttModel", ""), config.GetString("MULTILANG_MODEL_MODE", ""), config.GetInt("MULTILANG_MODEL_PERIOD_SEC", 0)));
        return Task.CompletedTask;
    });

    [Fact]
    public Task AppearanceSavesThemeColoursAndFontAndRefusesABadColour() => HeadlessUi.Run(() =>
    {
        var window = Open();
        var appearance = Section(window, "Appearance");
        Select(ComboWith(appearance, "Light"), "Light");
        var font = ComboWith(appearance, ApplicationFontFamilySettings.DefaultFontFamilyName);
        var pickedFont = font.Items.OfType<Option>().Last().Value;
        Assert.NotEqual(ApplicationFontFamilySettings.DefaultFontFamilyName, pickedFont);
        Select(font, pickedFont);
        // The font is saved at once, before OK.
        Assert.Equal(pickedFont, JsonConfigStore.Load().GetString("FontFamily", ""));
        // The half-typed "#12ab3" is refused: the border keeps the last colour that parsed.
        var border = All<TextBox>(appearance).First(t => t.Width == 68);
        // RunJobs lets this colour, which parses, be taken before the half-typed value replaces
        // it.
        border.Text = "#12ab34";
        Dispatcher.UIThread.RunJobs();
        border.Text = "#12ab3";
        All<TextBox>(appearance).First(t => t.Width == 78).Text = "#101010";
        Dispatcher.UIThread.RunJobs();
        Ok(window);

        var config = JsonConfigStore.Load();
        // The case of the stored border colour is not fixed, so it is compared upper-cased.
        Assert.Equal(("Light", pickedFont, "#12AB34", "#101010"), (config.GetString("Theme", ""), config.GetString("FontFamily", ""),
            config.GetString("InterfaceBorderColor", "").ToUpperInvariant(), config.GetString("VoiceMessageBackgroundColor", "")));
        // OK also updates the in-memory AppState.Config, not only the file.
        Assert.Equal("Light", AppState.Config.GetString("Theme", ""));
        return Task.CompletedTask;
    });

    [Fact]
    public Task ChatDirectionIsSavedAndShownAgain() => HeadlessUi.Run(() =>
    {
        var window = Open();
        Select(ComboWith(Section(window, "Chat"), "FROM_TOP"), "FROM_TOP");
        Ok(window);

        window = Open();
        Assert.Equal("FROM_TOP", ((Option)ComboWith(Section(window, "Chat"), "FROM_TOP").SelectedItem!).Value);
        window.Close();
        return Task.CompletedTask;
    });

    [Fact]
    public Task ClarificationIsAddedWithItsHotkey() => HeadlessUi.Run(() =>
    {
        var window = Open();
        var clarifications = Section(window, "Clarifications");
        var boxes = All<TextBox>(clarifications).ToList();
        // The boxes are told apart by MaxLength (15 for the title, 100 for the text) and the
        // hotkey box by its width of 118.
        boxes.First(t => t.MaxLength == 15).Text = "Короче";
        boxes.First(t => t.MaxLength == 100).Text = "Ответь короче";
        Press(boxes.First(t => t.Width == 118), Key.F8, KeyModifiers.Control);
        Click(ButtonWith(clarifications, "+"));
        Ok(window);

        var saved = RuntimeConfiguration.LoadAnswerClarifications(JsonConfigStore.Load());
        var added = saved.Single(c => c.Title == "Короче");
        // The clarification's hotkey is stored under an action id built from the new
        // clarification's Id.
        Assert.Equal("Ctrl+F8", HotkeysConfigStore.Load().Single(a => a.Id == AnswerClarificationHotkeyActions.CreateActionId(added.Id)).Gesture);
        return Task.CompletedTask;
    });

    [Fact]
    public Task AudioSavesTheMicrophoneAndRecording() => HeadlessUi.Run(() =>
    {
        // Nothing saved for the source: the section shows the source the program uses.
        var stored = JsonConfigStore.Load();
        stored.TrySetRawJson("AudioSourceType", null, out _);
        stored.Save();
        var window = Open();
        var audio = Section(window, "Audio");
        var source = All<ComboBox>(audio).First(c => c.Items.OfType<IntOption>().Any());
        // With nothing stored, the combo shows the source that RuntimeConfiguration resolves.
        Assert.Equal((int)RuntimeConfiguration.Load(AppState.Config).AudioSourceType, ((IntOption)source.SelectedItem!).Value);
        source.SelectedItem = source.Items.OfType<IntOption>().Single(o => o.Text == "Микрофон");
        Check(audio, "Сохранять аудио в папку audio").IsChecked = true;
        Ok(window);

        var config = RuntimeConfiguration.Load(JsonConfigStore.Load());
        Assert.Equal((AudioSourceType.MICROPHONE, true), (config.AudioSourceType, config.LogSessionToWav));
        return Task.CompletedTask;
    });

    [Fact]
    public Task HotkeyIsSavedAndADuplicateIsRefused() => HeadlessUi.Run(() =>
    {
        var window = Open();
        var hotkeys = Section(window, "Hotkeys");
        var boxes = All<TextBox>(hotkeys).ToList();
        // Either modifier spelling is accepted for the default gesture.
        var clearChat = boxes.First(t => t.Text == "Ctrl+Shift+D" || t.Text == "Cmd+Shift+D");
        Press(clearChat, Key.F9, KeyModifiers.Control);
        var toggleSession = boxes.First(t => t.Text is "Ctrl+Shift+S" or "Cmd+Shift+S");
        // The same gesture is pressed a second time. It is refused, toggleSession keeps its
        // earlier text, and the message names the clash.
        Press(toggleSession, Key.F9, KeyModifiers.Control);

        Assert.Contains("Ctrl+F9", window.FindControl<TextBox>("UiUserIdTextBox")!.Text);
        Assert.NotEqual("Ctrl+F9", toggleSession.Text);
        Ok(window);
        var saved = HotkeysConfigStore.Load();
        Assert.Equal("Ctrl+F9", saved.Single(a => a.Id == "ClearChat").Gesture);
        Assert.NotEqual("Ctrl+F9", saved.Single(a => a.Id == "ToggleSession").Gesture);
        return Task.CompletedTask;
    });

    [Fact]
    public Task OkRefusesToSaveHotkeysThatStillClash() => HeadlessUi.Run(() =>
    {
        // This is written straight to the store, bypassing the window's check. The default is put
        // back at the end.
        var stored = HotkeysConfigStore.Load();
        stored.Single(a => a.Id == "ClearChat").Gesture = "ctrl + shift + a";
        HotkeysConfigStore.Save(stored);
        var window = Open();
        Section(window, "Hotkeys");

        Ok(window);

        // "ctrl + shift + a" is the answer hotkey written another way: nothing is saved and the
        // window stays open with the message.
        Assert.True(window.IsVisible);
        // The message's casing of the gesture is not fixed, hence the case-insensitive match.
        Assert.Contains("Ctrl+Shift+A", window.FindControl<TextBox>("UiUserIdTextBox")!.Text, StringComparison.OrdinalIgnoreCase);
        Assert.Equal("ctrl + shift + a", HotkeysConfigStore.Load().Single(a => a.Id == "ClearChat").Gesture);
        window.Close();
        // This line runs only if every assert above passes.
        stored.Single(a => a.Id == "ClearChat").Gesture = "Ctrl+Shift+D";
        HotkeysConfigStore.Save(stored);
        return Task.CompletedTask;
    });

    [Fact]
    public Task AdvisorSavesKeyProtectionAndAdvisorMode() => HeadlessUi.Run(() =>
    {
        var window = Open();
        var advisor = Section(window, "Advisor");
        var protection = All<CheckBox>(advisor).First(c => c.Content is string text && text.StartsWith("Блокировать"));
        protection.IsChecked = true;
        Select(ComboWith(advisor, "CONTINUOUS"), "CONTINUOUS");
        Ok(window);

        var config = JsonConfigStore.Load();
        // The key that gets blocked depends on the OS: the Command key on macOS, Shift elsewhere.
        Assert.True(config.GetBool(OperatingSystem.IsMacOS() ? "BlockMacCommandKey" : "BlockShiftKey", false));
        Assert.Equal("CONTINUOUS", config.GetString("AdvisorMode", ""));
        return Task.CompletedTask;
    });

    [Fact]
    public Task TeleprompterSettingIsSavedAtOnce() => HeadlessUi.Run(() =>
    {
        var window = Open();
        var teleprompter = Section(window, "Teleprompter");
        Check(teleprompter, "Включить суфлёр").IsChecked = true;
        // The font-size slider is the one whose Maximum is 64.
        All<Slider>(teleprompter).First(s => s.Maximum == 64).Value = 40;

        // Saved without OK: the preview follows each change.
        Assert.Equal(40, JsonConfigStore.Load().GetInt("TelePrompterFontSize", 0));
        // Enabling the teleprompter opens its window. It is closed here so it does not outlive the
        // test.
        TeleprompterManager.Close();
        window.Close();
        return Task.CompletedTask;
    });

    [Fact]
    public Task PersonalAccountOpensInTheBrowser() => HeadlessUi.Run(async () =>
    {
        var log = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".log");
        // The opened address is read back from this log file.
        Environment.SetEnvironmentVariable("BROWSER_STANDIN_LOG", log);
        var browser = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/browser"));
        // stubs/browser is put first on PATH so the program found there runs instead of a browser.
        // The change lasts for the rest of the process.
        Environment.SetEnvironmentVariable("PATH", browser + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        var window = Open();

        Section(window, "Balance");
        Click(window.FindControl<StackPanel>("NavPanel")!.Children.OfType<Button>().Single(b => Equals(b.Tag, "PersonalAccount")));

        await WaitUntil(() => File.Exists(log) && File.ReadAllText(log).Contains("/account?lang=ru"));
        window.Close();
    });

    [Fact]
    public Task KnowledgeListsAndDeletesTheUploadedFile() => HeadlessUi.Run(async () =>
    {
        // The section is hidden from the navigation by SettingsFeatureAvailability, so the test
        // builds and opens it through the window's own methods.
        using (var http = new HttpClient())
        using (var form = new MultipartFormDataContent { { new StringContent("1"), "userId" }, { new ByteArrayContent("заметки"u8.ToArray()), "file", "notes.txt" } })
            (await http.PostAsync(Host + "/api/knowledge/upload", form)).EnsureSuccessStatusCode();
        var window = Open();
        var panel = (Control)Invoke(window, "BuildKnowledgePanel")!;
        window.FindControl<ContentControl>("ContentHost")!.Content = panel;
        await (Task)Invoke(window, "InitializeKnowledgePanelAsync")!;
        // Delete buttons carry the file id as a long in Tag; the last one listed is taken.
        var delete = All<Button>(panel).Last(b => b.Tag is long);
        Assert.Contains(All<TextBlock>(panel), t => t.Text == "notes.txt");

        Click(delete);
        await WaitUntil(() => window.OwnedWindows.Count == 1);
        Click(ButtonWith((Control)window.OwnedWindows[0].Content!, "Да"));

        // The test passes once no button carries the deleted id.
        await WaitUntil(() => All<Button>(panel).All(b => !Equals(b.Tag, delete.Tag)));
        window.Close();
    });

    /// <summary>
    /// The method is looked up by name among non-public instance methods. A rename fails at run
    /// time, with Invoke called on null.
    /// </summary>
    private static object? Invoke(SettingsWindow window, string method)
        => typeof(SettingsWindow).GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(window, null);

    [Fact]
    public Task SessionsOpenTheHistoryWindow() => HeadlessUi.Run(async () =>
    {
        var window = Open();

        Click(window.FindControl<StackPanel>("NavPanel")!.Children.OfType<Button>().Single(b => Equals(b.Tag, "ShareSessions")));

        await WaitUntil(() => window.OwnedWindows.OfType<SessionHistoryWindow>().Any());
        window.OwnedWindows.OfType<SessionHistoryWindow>().Single().Close();
        window.Close();
    });

    [Fact]
    public Task LogoutForgetsTheUser() => HeadlessUi.Run(async () =>
    {
        UserInfoStore.SaveUserInfo(new UserInfo { UserId = "1", Email = "user@example.com", Token = "t" });
        var owner = new Window();
        owner.Show();
        ServerUriManager.SetCurrentHost(Host);
        AppState.UserId = "1";
        var window = new SettingsWindow();
        // The window is shown with an owner; the logout is expected to hide it.
        window.Show(owner);

        Click(window.FindControl<StackPanel>("NavPanel")!.Children.OfType<Button>().Single(b => Equals(b.Tag, "Logout")));

        await WaitUntil(() => !window.IsVisible);
        Assert.Null(UserInfoStore.LoadUserInfo());
        // The user id is cleared to an empty string, not to null.
        Assert.Equal(string.Empty, AppState.UserId);
        owner.Close();
    });

    [Fact]
    public Task CancelAndCloseDropTheEditsOkKeepsThem() => HeadlessUi.Run(() =>
    {
        var window = Open();
        // ShowAudioEqualizer is expected to start false. Cancel and Close must both leave it
        // unsaved, and only OK stores it.
        Check(Section(window, "Audio"), "Показывать эквалайзер во время сессии").IsChecked = true;
        Click(window.FindControl<Button>("CancelButton")!);
        Assert.False(JsonConfigStore.Load().GetBool("ShowAudioEqualizer", false));
        Assert.False(window.IsVisible);

        window = Open();
        Check(Section(window, "Audio"), "Показывать эквалайзер во время сессии").IsChecked = true;
        Click(window.FindControl<Button>("CloseButton")!);
        Assert.False(JsonConfigStore.Load().GetBool("ShowAudioEqualizer", false));

        window = Open();
        Check(Section(window, "Audio"), "Показывать эквалайзер во время сессии").IsChecked = true;
        Ok(window);
        Assert.True(JsonConfigStore.Load().GetBool("ShowAudioEqualizer", false));
        return Task.CompletedTask;
    });
}
