using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using CyroBex.Models;
using CyroBex.Services;
using CyroBex.ViewModels;
using CyroBex.Views;

namespace CyroBex.Tests;

/// <summary>
/// The main window's jobs as App joins them after sign-in: config, then MainWindow with its view model.
/// Each test starts from the stand-in's zero balance and puts it back after setting one.
/// </summary>
public class MainWindowTests : IAsyncLifetime
{
	/// <summary>
	/// Tests do not close their own windows, so each opening closes the one left by the test
	/// before.
	/// </summary>
	private static MainWindow? _previous;
	private MainWindow _window = null!;
	private MainWindowViewModel _vm = null!;

	private async Task OpenAsync()
	{
		_previous?.Close();
		await TestSetup.StubAsync("/stub/reset", new { });
		var userId = await TestSetup.SignInAsync();
		await ConfigManager.InitializeAsync();
		_vm = new MainWindowViewModel(userId);
		_window = new MainWindow { DataContext = _vm };
		_window.Show();
		_previous = _window;
		// Commands are only run once the prompts are loaded and the answer socket is up.
		Assert.True(TestSetup.WaitFor(() => _vm.Prompts.Count > 0 && ChatConnected()));
	}

	public Task InitializeAsync() => Task.CompletedTask;

	public Task DisposeAsync() => TestSetup.StubAsync("/stub/balance", new { voiceBalance = 0, tokens = 0, shots = 0 });

	/// <summary>
	/// The field is found by name; if it is renamed, GetField returns null and this throws.
	/// </summary>
	private bool ChatConnected() => _vm.GetType().GetField("_answerProcessor", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
		.GetValue(_vm) is CyroBex.ViewModels.MainWindow.AnswerStreamProcessor { IsConnected: true };

	/// <summary>
	/// A chat line is a TextBlock straight inside a Border of ChatPanel; any other child reads as
	/// "".
	/// </summary>
	private IEnumerable<string> ChatLines() => _window.FindControl<StackPanel>("ChatPanel")!.Children
		.OfType<Border>().Select(b => (b.Child as TextBlock)?.Text ?? "");

	private bool ChatShows(string text) => TestSetup.WaitFor(() => ChatLines().Any(l => l.Contains(text)));

	[AvaloniaFact]
	public async Task NormalizerSavesDefaultsAndBalanceShowsZero()
	{
		await OpenAsync();
		var saved = new UserConfigService(new WindowsTokenStorage()).GetConfigAsync().Result;
		Assert.Equal("SPEAKER", saved.AudioSourceType);
		Assert.Equal("light", saved.Theme);
		Assert.Equal(5, saved.MessageHistorySize);
		Assert.True(TestSetup.WaitFor(() => _vm.BalanceText == "00:00"));
	}

	[AvaloniaFact]
	public async Task GetAnswerStreamsTheReplyToTheHistoryWithTheChosenPrompt()
	{
		await OpenAsync();
		// Five tokens, so the request is not refused as in the zero-balance test.
		await TestSetup.StubAsync("/stub/balance", new { tokens = 5 });
		_vm.SelectedPrompt = _vm.Prompts.Last();
		Assert.True(TestSetup.WaitFor(() => ConfigManager.Current?.SelectedPromptId == _vm.Prompts.Last().Id));
		var saved = await new UserConfigService(new WindowsTokenStorage()).GetConfigAsync();
		Assert.Equal(_vm.Prompts.Last().Id, saved.SelectedPromptId);
		_vm.InputText = "Как дела?";
		_vm.GetAnswerCommand.Execute(null);
		// The match needs the question followed by a closing quote, so the input alone does not
		// satisfy it.
		Assert.True(ChatShows("Как дела?»"));
		Assert.True(ChatShows($"Промпт: «{_vm.Prompts.Last().Title}»"));
	}

	[AvaloniaFact]
	public async Task GetAnswerWithoutTokensGetsTheZeroBalanceRefusal()
	{
		await OpenAsync();
		_vm.InputText = "Как дела?";
		_vm.GetAnswerCommand.Execute(null);
		Assert.True(ChatShows("Баланс равен 0"));
		Assert.True(TestSetup.WaitFor(() => !ChatConnected()));
		// The one-second wait must time out: after the refusal the socket does not reconnect.
		Assert.False(TestSetup.WaitFor(ChatConnected, 1));
		// No reply is streamed after the refusal.
		Assert.DoesNotContain(ChatLines(), l => l.Contains("Вы спросили"));
	}

	[AvaloniaFact]
	public async Task ServerPushesDoWhatTheirHandlersSay()
	{
		await OpenAsync();
		// 3725 s is 1 h 2 min 5 s, shown as "01:02" with the seconds dropped.
		await TestSetup.StubAsync("/stub/balance", new { voiceBalance = 3725, tokens = 5, shots = 2 });
		await TestSetup.StubAsync("/stub/answer-push", new { message = "[REFRESH_BALANCE]" });
		Assert.True(TestSetup.WaitFor(() => _vm.BalanceText == "01:02"));
		await TestSetup.StubAsync("/stub/answer-push", new { message = "[ERROR] сбой сервера" });
		Assert.True(ChatShows("сбой сервера"));
		await TestSetup.StubAsync("/stub/answer-push", new { message = "[REFRESH_CONFIG]" });
		Assert.True(ChatShows("Конфигурация на сервере обновлена"));
	}

	[AvaloniaFact]
	public async Task ScreenshotAnswerTakesAShotAndIsRefusedWithoutOne()
	{
		await OpenAsync();
		// One shot: the first screenshot uses it and the second is refused.
		await TestSetup.StubAsync("/stub/balance", new { voiceBalance = 0, tokens = 5, shots = 1 });
		_vm.TakeScreenshotCommand.Execute(null);
		Assert.True(ChatShows("Снимок экрана получен"));

		_vm.TakeScreenshotCommand.Execute(null);
		Assert.True(ChatShows("Баланс снимков равен 0"));
	}

	[AvaloniaFact]
	public async Task RecordingIsRefusedAtZeroBalanceAndTranscribedWithOne()
	{
		await OpenAsync();
		_vm.ToggleRecordingCommand.Execute(null);
		Assert.True(ChatShows("Баланс равен 0"));
		Assert.True(TestSetup.WaitFor(() => !_vm.IsRecording));
		// The speech socket's own refusal comes too; the start's balance check alone reports it.
		Assert.False(TestSetup.WaitFor(() => ChatLines().Count(l => l.Contains("Баланс равен 0")) > 1 || ChatLines().Any(l => l.Contains("Ошибка")), 2));

		await TestSetup.StubAsync("/stub/balance", new { voiceBalance = 600, tokens = 5, shots = 0 });
		_vm.ToggleRecordingCommand.Execute(null);
		Assert.True(TestSetup.WaitFor(() => _vm.IsRecording));
		Assert.True(ChatShows("байт аудио"));
		_vm.ToggleRecordingCommand.Execute(null);
		Assert.True(TestSetup.WaitFor(() => !_vm.IsRecording));
	}

	[AvaloniaFact]
	public async Task ClosingTheWindowDuringARecordingStopsIt()
	{
		await OpenAsync();
		await TestSetup.StubAsync("/stub/balance", new { voiceBalance = 600, tokens = 5, shots = 0 });
		_vm.ToggleRecordingCommand.Execute(null);
		// Waiting for the balance check too means the close comes after the start has finished.
		Assert.True(TestSetup.WaitFor(() => _vm.IsRecording && _vm.IsBalanceChecked));
		_window.Close();
		// No wait here: closing the window stops the recording before Close returns.
		Assert.False(_vm.IsRecording);
		Assert.False(_vm.IsBalanceChecked);
	}

	[AvaloniaFact]
	public async Task AudioSourceToggleIsSaved()
	{
		await OpenAsync();
		var button = _window.GetLogicalDescendants().OfType<Button>().Single(b => b.Command == _vm.ToggleAudioSourceCommand);
		// The label shows the current source, SPEAKER by the saved defaults.
		Assert.Equal("Динамики", button.Content);
		_vm.ToggleAudioSourceCommand.Execute(null);
		Assert.Equal(AudioSourceType.MICROPHONE, _vm.AudioSourceType);
		Assert.True(TestSetup.WaitFor(() => "Микрофон".Equals(button.Content)));
		Assert.True(TestSetup.WaitFor(() => ConfigManager.Current?.AudioSourceType == "MICROPHONE"));
	}

	[AvaloniaFact]
	public async Task ProfileOpensTheTokenLoginAddress()
	{
		await OpenAsync();
		var log = Path.GetTempFileName();
		// These variables are process-wide and are not put back after the test.
		Environment.SetEnvironmentVariable("BROWSER_STANDIN_LOG", log);
		Environment.SetEnvironmentVariable("PATH", Path.GetFullPath("../../../../../stubs/browser") + ":" + Environment.GetEnvironmentVariable("PATH"));
		_vm.OpenProfileCommand.Execute(null);
		// The browser is started without waiting, so the log is polled.
		Assert.True(TestSetup.WaitFor(() => File.ReadAllText(log).Contains("/token-login?t=")));
	}
}
