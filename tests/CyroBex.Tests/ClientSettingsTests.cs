using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using CyroBex.Services;
using CyroBex.ViewModels;
using CyroBex.Views;

namespace CyroBex.Tests;

public class ClientSettingsTests
{
	[AvaloniaFact]
	public async Task FieldsSaveAndPromptsAreCreatedAndEditedThroughTheServer()
	{
		await TestSetup.StubAsync("/stub/reset", new { });
		await TestSetup.SignInAsync();
		await ConfigManager.InitializeAsync();
		var window = new ClientSettingsWindow();
		window.Show();

		var vm = (ClientSettingsViewModel)window.DataContext!;
		Assert.True(TestSetup.WaitFor(() => !vm.IsLoading && vm.Prompts.Count == 2));
		// These services read what the server holds, not the view model's copy, so each check
		// proves a round trip.
		var prompts = new PromptService(new WindowsTokenStorage());
		var configs = new UserConfigService(new WindowsTokenStorage());

		vm.MessageHistorySize = 8;
		// The setter does not await the save, so the check polls until the server has the new
		// size.
		Assert.True(TestSetup.WaitFor(() => configs.GetConfigAsync().Result.MessageHistorySize == 8));

		vm.NewPromptCommand.Execute(null);
		vm.PromptTitle = "Новый";
		vm.PromptContent = "текст";
		await ((IAsyncRelayCommand)vm.SavePromptCommand).ExecuteAsync(null);
		Assert.Contains(await prompts.GetPromptsAsync(), p => p.Title == "Новый" && p.Content == "текст");
		// Saving a new prompt also selects it and stores that choice in the user config.
		Assert.True(TestSetup.WaitFor(() => configs.GetConfigAsync().Result.SelectedPromptId == vm.SelectedPrompt!.Id));
		vm.SelectedPrompt = vm.Prompts.Last();
		Assert.True(TestSetup.WaitFor(() => configs.GetConfigAsync().Result.SelectedPromptId == vm.Prompts.Last().Id));
		// The empty create form is no choice, even when another setting is saved while it is open.
		vm.NewPromptCommand.Execute(null);
		vm.MessageHistorySize = 9;
		vm.CancelPromptEditCommand.Execute(null);
		Assert.True(TestSetup.WaitFor(() => configs.GetConfigAsync().Result.MessageHistorySize == 9));
		// The create form was cancelled, so the saved choice is still the prompt chosen before it
		// opened.
		Assert.Equal(vm.Prompts.Last().Id, (await configs.GetConfigAsync()).SelectedPromptId);

		vm.SelectedPrompt = vm.Prompts.Single(p => p.Title == "Новый");
		vm.EditSelectedPromptCommand.Execute(null);
		vm.PromptContent = "другой";
		await ((IAsyncRelayCommand)vm.SavePromptCommand).ExecuteAsync(null);
		Assert.Contains(await prompts.GetPromptsAsync(), p => p.Title == "Новый" && p.Content == "другой");

		await ((IAsyncRelayCommand)vm.RefreshDevicesCommand).ExecuteAsync(null);
		Assert.Contains("Stand-in speaker", vm.SpeakerDevices);

		vm.NewPromptCommand.Execute(null);
		// An empty create form is never sent; only the validation text appears.
		await ((IAsyncRelayCommand)vm.SavePromptCommand).ExecuteAsync(null);
		Assert.True(TestSetup.WaitFor(() => window.GetVisualDescendants().OfType<TextBlock>()
			.Any(t => t.Text == "Заполните все поля промпта" && t.IsEffectivelyVisible)));
		window.Close();
	}

	[AvaloniaFact]
	public async Task HotkeyGestureSavedSurvivesARestart()
	{
		await TestSetup.SignInAsync();
		await ConfigManager.InitializeAsync();
		var actions = HotkeysConfig.Load();
		actions.Single(a => a.Id == "GetAnswer").Gesture = Avalonia.Input.KeyGesture.Parse("Ctrl+Shift+G");
		await HotkeysConfig.SaveAsync(actions);

		// A second initialization stands for a restart: the gesture must come back from the
		// reloaded config.
		await ConfigManager.InitializeAsync();
		Assert.Equal("Ctrl+Shift+G", HotkeysConfig.Load().Single(a => a.Id == "GetAnswer").DisplayGesture);
	}
}
