using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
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
/// The main window's recording, shot, hotkey and account jobs, from the program's start (App.StartAsync
/// with a saved sign-in) through the stand-in server (stubs/start-server.sh). Each run registers its own
/// account there, so balances and subscriptions set here touch no other test's user; only these tests'
/// own calls to the stand-in's /stub endpoints give it a balance or a subscription.
/// </summary>
[Collection("UserData")]
public sealed class MainWindowSessionTests
{
    /// <summary>
    /// This account is separate from the answer tests' account, so balances set here do not reach
    /// those tests.
    /// </summary>
    private static readonly StandInAccount Account = new("jobs");

    [Fact]
    public Task RecordingSendsStandInAudioShowsRecognisedLinesAndChargesTheBalance() => Account.Run(async () =>
    {
        await Account.SetBalanceAsync(600);
        await Account.SetSubscriptionAsync(30);
        var window = await Account.OpenMainWindowAsync(UseStandInMicrophone);

        Click(window.MiniToggleStartButton);
        await WaitUntilAsync(() => ChatText(window).Contains("байт аудио за 2,0 с"));
        Assert.True(AppState.SessionInProgress);

        Click(window.MiniToggleStartButton);
        await WaitUntilAsync(() => !AppState.SessionInProgress);
        await WaitUntilAsync(() => ChatText(window).Contains(TranslationManager.GetUiTranslation("session_closed_by_user")));
        // Some of the 600 seconds of balance was spent by the recording.
        Assert.True(await BalanceService.Instance.GetBalanceSecondsAsync(Account.UserId!) < 600);
        // The billing session ends after the stop's message; its length is known once it has.
        for (var tries = 0; await BilledSecondsAsync() < 1 && tries < 100; tries++)
            await Task.Delay(100);
        // The loop above polls up to 100 times at 100 ms each, about 10 s, before this check.
        Assert.True(await BilledSecondsAsync() >= 1);
    });

    [Fact]
    public Task AudioSourceToggleMovesARunningSessionToTheSpeakerAndSavesIt() => Account.Run(async () =>
    {
        await Account.SetBalanceAsync(600);
        await Account.SetSubscriptionAsync(30);
        var window = await Account.OpenMainWindowAsync(config =>
        {
            UseStandInMicrophone(config);
            config.SetString("SpeakerSource", "standin-speaker");
            config.SetString("SpeakerSourceName", "Stand-in speaker");
        });
        Click(window.MiniToggleStartButton);
        await WaitUntilAsync(() => AppState.SessionInProgress);

        Click(window.MiniToggleAudioSourceButton);
        // The config stores the source as its integer value.
        await WaitUntilAsync(() => JsonConfigStore.Load().GetInt("AudioSourceType", -1) == (int)AudioSourceType.SPEAKER);
        Assert.Equal(AudioSourceType.SPEAKER, AppState.RuntimeConfig.AudioSourceType);
        await WaitUntilAsync(() => ChatText(window).Contains("байт аудио за 2,0 с"));
        Assert.True(AppState.SessionInProgress);

        Click(window.MiniToggleStartButton);
        await WaitUntilAsync(() => !AppState.SessionInProgress);
    });

    [Fact]
    public Task RecordingWithZeroBalanceIsStoppedWithTheBalanceNotice() => Account.Run(async () =>
    {
        await Account.SetBalanceAsync(0);
        await Account.SetSubscriptionAsync(30);
        var window = await Account.OpenMainWindowAsync(UseStandInMicrophone);

        Click(window.MiniToggleStartButton);
        await WaitUntilAsync(() => ChatText(window).Contains(TranslationManager.GetUiTranslation("stt_closed_zero_balance")));
        await WaitUntilAsync(() => !AppState.SessionInProgress);
        Assert.DoesNotContain("байт аудио", ChatText(window));
    });

    [Fact]
    public Task ScreenshotAndClipboardButtonsSendTheirContentAndShowTheReply() => Account.Run(async () =>
    {
        await Account.SetSubscriptionAsync(30);
        var window = await Account.OpenMainWindowAsync();

        // The stand-in reports how many shots arrived and their size: one PNG of the X screen.
        Click(window.MiniScreenshotButton);
        // The pattern requires a shot count of 1 and a positive byte count without a leading zero.
        await WaitUntilAsync(() => Regex.IsMatch(ChatText(window), @"Получено снимков экрана: 1, [1-9]\d* байт\."));
        // The shot's answer has ended once its button is enabled again; the clipboard answer would cancel it.
        await WaitUntilAsync(() => window.MiniScreenshotButton.IsEnabled);

        await TopLevel.GetTopLevel(window)!.Clipboard!.SetTextAsync("Что такое замыкание?");
        Click(window.MiniPasteFromClipboardButton);
        await WaitUntilAsync(() => ChatText(window).Contains("Вы спросили: «Что такое замыкание?»"));
    });

    [Fact]
    public Task ShotAnswerWithoutSubscriptionIsRefused() => Account.Run(async () =>
    {
        await Account.SetSubscriptionAsync(0);
        var window = await Account.OpenMainWindowAsync();

        Click(window.MiniScreenshotButton);
        await WaitUntilAsync(() => ChatText(window).Contains(TranslationManager.GetUiTranslation("answer_impossible_no_subscription")));
        // The refusal comes before any shot is sent.
        Assert.DoesNotContain("Получено снимков экрана", ChatText(window));
    });

    [Fact]
    public Task HotkeysRunTheirActionsBrowserTextGoesThroughTheLocalListener() => Account.Run(async () =>
    {
        await Account.SetSubscriptionAsync(30);
        var window = await Account.OpenMainWindowAsync(config => config.SetBool("TextChromePluginEnabled", true));
        // The listener starts after the window opens.
        for (var tries = 0; !await AnswersAsync("http://127.0.0.1:17866/health") && tries < 100; tries++)
            await Task.Delay(100);
        // A reconnecting extension takes the place of one still connected, and the listener still answers.
        using var replaced = new ClientWebSocket();
        await replaced.ConnectAsync(new Uri("ws://127.0.0.1:17866/"), CancellationToken.None);
        using var extension = new ClientWebSocket();
        // The 10-second limit makes a hung connect fail the test instead of blocking it.
        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            await extension.ConnectAsync(new Uri("ws://127.0.0.1:17866/"), timeout.Token);
        Assert.True(await AnswersAsync("http://127.0.0.1:17866/health"));
        // The reply is started before the hotkey, so it is already waiting for the program's
        // request.
        var answering = AnswerAsBrowserExtensionAsync(extension, "function add(a, b) { return a + b; }");

        var mode = AppState.RuntimeConfig.AiResponseMode;
        // Ctrl+Shift+F switches the AI response mode.
        PressKey(window, Key.F, KeyModifiers.Control | KeyModifiers.Shift);
        await WaitUntilAsync(() => AppState.RuntimeConfig.AiResponseMode != mode);
        var position = window.Position;
        // Ctrl+Alt+Left moves the window left.
        PressKey(window, Key.Left, KeyModifiers.Control | KeyModifiers.Alt);
        await WaitUntilAsync(() => window.Position.X < position.X);

        PressKey(window, Key.B, KeyModifiers.Control | KeyModifiers.Shift);
        // Ctrl+Shift+B makes the program send getText to the extension.
        Assert.Equal("getText", (await answering).GetProperty("cmd").GetString());
        await WaitUntilAsync(() => ChatText(window).Contains("Вы спросили: «function add(a, b) { return a + b; }»"));
    });

    [Fact]
    public Task AccountStatusUpdateButtonAiModeAndTransparencyFollowTheServerAndAreSaved() => Account.Run(async () =>
    {
        // That is 3 × 3600 + 60 = 10860 s, or 3 h 1 min, which the balance text must show in its
        // formatted form.
        await Account.SetBalanceAsync(3 * 3600 + 60);
        var subscriptionEnd = await Account.SetSubscriptionAsync(30);
        await Http.PostAsJsonAsync($"{Host}/stub/versions", new[] { new { id = 9, versionId = "1000.0.0", description = "Новая версия стенда" } });
        try
        {
            var window = await Account.OpenMainWindowAsync(config =>
            {
                config.SetBool("ShowUpdates", true);
                // No version is marked as ignored, so the listed one is not skipped.
                config.SetString("LastIgnoredUpdateVersion", string.Empty);
            });

            Assert.Equal(AudioBalanceTextFormatter.Format(3 * 3600 + 60, false, true), window.BalanceText.Text);
            // The reset date is shown as the subscription end in local time, in dd.MM.yyyy form.
            Assert.Contains(subscriptionEnd!.Value.ToLocalTime().ToString("dd.MM.yyyy"), window.ResetDateText.Text);
            Assert.Contains("1000.0.0", ChatText(window));

            await WaitUntilAsync(() => window.MiniUpdateButton.IsVisible);
            Click(window.MiniUpdateButton);
            var update = await WaitForAsync(() => window.OwnedWindows.OfType<UpdateInfoWindow>().FirstOrDefault());
            update.Close();

            var mode = AppState.RuntimeConfig.AiResponseMode;
            Click(window.AiResponseModeButton);
            // The mode is saved as soon as the button is clicked.
            Assert.NotEqual(mode.ToString(), JsonConfigStore.Load().GetString("AiResponseMode", mode.ToString()));

            window.HeaderTransparencySlider.Value = 0.5;
            Assert.Equal(0.5, JsonConfigStore.Load().GetDouble("WindowOpacity", 1));

            Click(window.CloseButton);
            Assert.False(window.IsVisible);
        }
        finally
        {
            await Http.DeleteAsync($"{Host}/stub/versions");
        }
    });

    [Fact]
    public Task AnswerToARecognisedPhraseIsShownOnTheTeleprompter() => Account.Run(async () =>
    {
        await Account.SetBalanceAsync(600);
        await Account.SetSubscriptionAsync(30);
        // The other side's (speaker's) lines are questions the program answers by itself.
        var window = await Account.OpenMainWindowAsync(config =>
        {
            config.Set("AudioSourceType", AudioSourceType.SPEAKER);
            config.SetString("SpeakerSource", "standin-speaker");
            config.SetString("SpeakerSourceName", "Stand-in speaker");
            config.SetBool("TelePrompterEnabled", true);
        });

        Click(window.MiniToggleStartButton);
        await WaitForAsync(() => WindowsOpened.OfType<TeleprompterWindow>().FirstOrDefault(x => x.IsVisible && x.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains("Вы спросили: «получено") == true)));
        Click(window.MiniToggleStartButton);
        await WaitUntilAsync(() => !AppState.SessionInProgress);
    });

    [Fact]
    public Task TrainingButtonRunsTheTourOverTheMainWindow() => Account.Run(async () =>
    {
        var window = await Account.OpenMainWindowAsync();

        Click(window.TrainingButton);
        var tour = await WaitForAsync(() => window.OwnedWindows.OfType<TrainingWindow>().FirstOrDefault(x => x.IsVisible));
        // The last button moves the tour on. One click per step goes through every step, and the
        // tour then closes.
        var next = tour.GetLogicalDescendants().OfType<Button>().Last();
        foreach (var _ in Melvalin.Avalonia.Training.TrainingSteps.GetSteps())
            Click(next);
        await WaitUntilAsync(() => !tour.IsVisible);
    });

    [Fact]
    public Task ProblemReportWindowSendsTheDescription() => Account.Run(async () =>
    {
        var window = await Account.OpenMainWindowAsync();

        Click(window.ProblemReportButton);
        var report = await WaitForAsync(() => window.OwnedWindows.OfType<ProblemReportWindow>().FirstOrDefault());
        report.GetLogicalDescendants().OfType<TextBox>().Single().Text = "Запись обрывается через минуту";
        // The report is sent with the button labelled "Отправить".
        Click(report.GetLogicalDescendants().OfType<Button>().Single(x => Equals(x.Content, "Отправить")));

        await WaitUntilAsync(() => ChatText(window).Contains(TranslationManager.GetUiTranslation("problem_report_sent")));
        Assert.False(report.IsVisible);
    });

    private static void UseStandInMicrophone(JsonConfigStore config)
    {
        config.Set("AudioSourceType", AudioSourceType.MICROPHONE);
        config.SetString("MicrophoneSource", "standin-microphone");
        config.SetString("MicrophoneSourceName", "Stand-in microphone");
    }

    private static async Task<long> BilledSecondsAsync() =>
        (await Http.GetFromJsonAsync<JsonElement>($"{Host}/billing/last_history?userId={Account.UserId}")).GetProperty("billingSeconds").GetInt64();

    private static async Task<bool> AnswersAsync(string url)
    {
        try
        {
            return (await Http.GetAsync(url)).IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            // The request fails while the listener is not yet up, and that counts as no answer.
            return false;
        }
    }

    /// <summary>What the browser extension does: takes the program's request, acknowledges it and sends the page text.</summary>
    private static async Task<JsonElement> AnswerAsBrowserExtensionAsync(ClientWebSocket socket, string pageText)
    {
        var buffer = new byte[4096];
        var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
        // Clone makes the element independent of the parsed document.
        var request = JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, received.Count)).RootElement.Clone();
        // The acknowledgement is sent first, then the page text, as the extension does.
        foreach (var reply in new object[] { new { cmd = "getTextAck" }, new { cmd = "getTextResult", ok = true, text = pageText, source = "page", url = "https://example.org/" } })
            await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(reply), WebSocketMessageType.Text, true, CancellationToken.None);
        return request;
    }
}
