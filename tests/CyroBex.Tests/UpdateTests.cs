using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using CyroBex.Services;
using CyroBex.Views;

namespace CyroBex.Tests;

public class UpdateTests
{
	[AvaloniaFact]
	public async Task NewerVersionOpensTheWindowAndIgnoreIsPassedOn()
	{
		var service = new UpdateService();
		var info = await service.CheckForUpdatesAsync("1.0.1");
		Assert.Equal("1.0.2", Assert.Single(info!.AvailableVersions!).VersionId);
		// The second argument ignores 1.0.2, so no update is offered.
		Assert.Null(await service.CheckForUpdatesAsync("1.0.1", "1.0.2"));

		var ignored = false;
		var window = new UpdateWindow(info, () => { ignored = true; return Task.CompletedTask; });
		window.Show();
		// Clicking Ignore must call the callback handed to the window.
		window.FindControl<Button>("IgnoreButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		Assert.True(TestSetup.WaitFor(() => ignored));
	}
}
