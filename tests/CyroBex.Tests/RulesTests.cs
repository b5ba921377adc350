using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using CyroBex.Handlers;
using CyroBex.Models;
using CyroBex.Services;
using CyroBex.ViewModels;
using CyroBex.WebSocket;

namespace CyroBex.Tests;

/// <summary>
/// The rules the jobs rest on: speech-socket frames, hotkey matching, the balance countdown.
/// </summary>
public class RulesTests
{
	[AvaloniaFact]
	public void SpeechFramesBuildOneLinePerPhrase()
	{
		var chat = new PanelChatService(new StackPanel());
		var processor = new SttWebsocketMessageProcessor(chat);

		processor.Process("[START_RECOGNIZE]");
		// Partials update one line; the empty final refinement then finalizes it with the last
		// partial text.
		processor.Process("type=PARTIAL, alternatives=[при]");
		processor.Process("type=PARTIAL, alternatives=[привет]");
		processor.Process("type=FINAL_REFINEMENT, alternatives=[]");
		processor.Process("[NO_TEXT]");
		processor.Process("type=FINAL_RECOGNIZE, alternatives=[как дела]");
		// Start and no-text notices add no line; a zero balance adds a system error line.
		processor.Process("[BALANCE_ZERO]");

		var history = chat.GetHistory();
		Assert.Equal(new[] { "привет", "как дела", "Баланс равен 0" }, history.Select(m => m.Text));
		Assert.True(history[0].IsFinal && history[1].IsFinal);
		Assert.Equal(ChatRole.SystemError, history[2].Role);
	}

	[AvaloniaFact]
	public void SpeechFramesOnTheSocketThreadUpdateALineNotYetShown()
	{
		var panel = new StackPanel();
		var chat = new PanelChatService(panel);
		var processor = new SttWebsocketMessageProcessor(chat);

		// The socket's frames arrive on a pool thread, here before the UI thread has built the line.
		Task.Run(() =>
		{
			processor.Process("type=PARTIAL, alternatives=[при]");
			processor.Process("type=FINAL_RECOGNIZE, alternatives=[привет]");
		}).Wait();

		// The final replaces the partial even though the UI thread has not built the line yet.
		var message = Assert.Single(chat.GetHistory());
		Assert.Equal("привет", message.Text);
		Assert.True(message.IsFinal);
		Assert.True(TestSetup.WaitFor(() => panel.Children.OfType<Border>().Any(b => (b.Child as TextBlock)?.Text?.Contains("привет") == true)));
	}

	[AvaloniaFact]
	public async Task ASecondStopOfTheSpeechSocketDoesNothing()
	{
		var chat = new PanelChatService(new StackPanel());
		var socket = new WebSocketClient(new AppConfiguration { WebSocketServerUri = "wss://api.velbedex.ru/stt", UserId = await TestSetup.SignInAsync() });
		Assert.True(await socket.ConnectAsync());

		var handler = new StartRecordHandler();
		// Stopping twice does not throw and reports the stop each time.
		await handler.StopRecordingAsync(null, chat, socket, null);
		await handler.StopRecordingAsync(null, chat, socket, null);
		Assert.Equal(new[] { "Запись остановлена", "Запись остановлена" }, chat.GetHistory().Select(m => m.Text));
	}

	[AvaloniaFact]
	public async Task HotkeysMatchTheirGestureExactly()
	{
		var manager = new HotkeyManager();
		manager.Initialize(new MainWindowViewModel(await TestSetup.SignInAsync()));
		bool Press(Key key, KeyModifiers modifiers) => manager.HandleKeyDown(new KeyEventArgs { Key = key, KeyModifiers = modifiers });

		// The default gesture matches only with exactly Alt; an extra Shift or no modifier fails.
		Assert.True(Press(Key.D, KeyModifiers.Alt));
		Assert.False(Press(Key.D, KeyModifiers.Alt | KeyModifiers.Shift));
		Assert.False(Press(Key.D, KeyModifiers.None));

		// The cached list replaces the defaults entirely, so Alt+D stops matching.
		ConfigManager.GetCached().Hotkeys = new() { new HotkeyAction { Id = "GetAnswer", Gesture = KeyGesture.Parse("Ctrl+G") } };
		Assert.True(Press(Key.G, KeyModifiers.Control));
		Assert.False(Press(Key.D, KeyModifiers.Alt));
		// Set back to null so later tests in the process do not see this list.
		ConfigManager.GetCached().Hotkeys = null;
	}

	[AvaloniaFact]
	public void BalanceCountsDownEachSecondAndZeroStopsTheSession()
	{
		var seconds = new List<int>();
		var zero = false;
		long serverBalance = 60;
		// The last callback gets each remaining second; the one before runs when the balance
		// reaches zero.
		var updater = new BalanceUpdater(_ => { }, () => Task.FromResult<Balance?>(new Balance { VoiceBalance = serverBalance }), () => zero = true, seconds.Add);
		updater.StartAsync().Wait();

		// From 60, seeing 58 means at least two one-second ticks have passed.
		Assert.True(TestSetup.WaitFor(() => seconds.Contains(58)));
		serverBalance = 0;
		updater.RefreshBalanceFromServerAsync().Wait();
		Assert.True(TestSetup.WaitFor(() => zero));
		updater.Dispose();
	}
}
