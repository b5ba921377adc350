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
/// </summary>
public class MainWindowTests
{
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
		Assert.True(TestSetup.WaitFor(() => _vm.Prompts.Count > 0 && ChatConnected()));
	}

	private bool ChatConnected() => _vm.GetType().GetField("_answerProcessor", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
		.GetValue(_vm) is CyroBex.ViewModels.MainWindow.AnswerStreamProcessor { IsConnected: true };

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
	public async Task ChosenPromptIsSaved()
	{
		await OpenAsync();
		_vm.SelectedPrompt = _vm.Prompts.Last();
		Assert.True(TestSetup.WaitFor(() => ConfigManager.Current?.SelectedPromptId == _vm.Prompts.Last().Id));
		var saved = await new UserConfigService(new WindowsTokenStorage()).GetConfigAsync();
		Assert.Equal(_vm.Prompts.Last().Id, saved.SelectedPromptId);
	}

	[AvaloniaFact]
	public async Task GetAnswerStreamsTheReplyToTheHistory()
	{
		await OpenAsync();
		_vm.InputText = "Как дела?";
		_vm.GetAnswerCommand.Execute(null);
		Assert.True(ChatShows("Как дела?»"));
	}

	[AvaloniaFact]
	public async Task ServerPushesDoWhatTheirHandlersSay()
	{
		await OpenAsync();
		await TestSetup.StubAsync("/stub/balance", new { voiceBalance = 3725, tokens = 5, shots = 2 });
		await TestSetup.StubAsync("/stub/answer-push", new { message = "[REFRESH_BALANCE]" });
		Assert.True(TestSetup.WaitFor(() => _vm.BalanceText == "01:02"));
		await TestSetup.StubAsync("/stub/answer-push", new { message = "[ERROR] сбой сервера" });
		Assert.True(ChatShows("сбой сервера"));
		await TestSetup.StubAsync("/stub/answer-push", new { message = "[REFRESH_CONFIG]" });
		Assert.True(ChatShows("Конфигурация на сервере обновлена"));
		await TestSetup.StubAsync("/stub/answer-push", new { message = "[BALANCE_ZERO]" });
		Assert.True(ChatShows("Баланс равен 0"));
		Assert.True(TestSetup.WaitFor(() => !ChatConnected()));
		Assert.False(TestSetup.WaitFor(ChatConnected, 1));
	}

	[AvaloniaFact]
	public async Task ScreenshotIsRefusedWithoutShotsAndAnsweredWithThem()
	{
		await OpenAsync();
		_vm.TakeScreenshotCommand.Execute(null);
		Assert.True(ChatShows("Баланс снимков равен 0"));

		await TestSetup.StubAsync("/stub/balance", new { voiceBalance = 0, tokens = 5, shots = 1 });
		_vm.TakeScreenshotCommand.Execute(null);
		Assert.True(ChatShows("Снимок экрана получен"));
	}

	[AvaloniaFact]
	public async Task RecordingIsRefusedAtZeroBalanceAndTranscribedWithOne()
	{
		await OpenAsync();
		_vm.ToggleRecordingCommand.Execute(null);
		Assert.True(ChatShows("Баланс равен 0"));
		Assert.True(TestSetup.WaitFor(() => !_vm.IsRecording || StopRecording()));

		await TestSetup.StubAsync("/stub/balance", new { voiceBalance = 600, tokens = 5, shots = 0 });
		_vm.ToggleRecordingCommand.Execute(null);
		Assert.True(TestSetup.WaitFor(() => _vm.IsRecording));
		Assert.True(ChatShows("байт аудио"));
		_vm.ToggleRecordingCommand.Execute(null);
		Assert.True(TestSetup.WaitFor(() => !_vm.IsRecording));
	}

	private bool StopRecording()
	{
		_vm.ToggleRecordingCommand.Execute(null);
		return true;
	}

	[AvaloniaFact]
	public async Task AudioSourceToggleIsSaved()
	{
		await OpenAsync();
		var button = _window.GetLogicalDescendants().OfType<Button>().Single(b => b.Command == _vm.ToggleAudioSourceCommand);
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
		Environment.SetEnvironmentVariable("BROWSER_STANDIN_LOG", log);
		Environment.SetEnvironmentVariable("PATH", Path.GetFullPath("../../../../../stubs/browser") + ":" + Environment.GetEnvironmentVariable("PATH"));
		_vm.OpenProfileCommand.Execute(null);
		Assert.True(TestSetup.WaitFor(() => File.ReadAllText(log).Contains("/token-login?t=")));
	}
}
