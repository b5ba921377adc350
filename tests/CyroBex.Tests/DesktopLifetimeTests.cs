using System.Reflection;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using CyroBex.Services;
using CyroBex.ViewModels;
using CyroBex.Views;

namespace CyroBex.Tests;

/// <summary>
/// App's start from the stored token and the main window's log-out, under the desktop lifetime the program runs in.
/// </summary>
public class DesktopLifetimeTests
{
	private static readonly FieldInfo Lifetime = typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;
	private readonly UserConfigService _configs = new(new WindowsTokenStorage());

	/// <summary>Changes the theme on the server only, as another device would; no update dialog opens on start.</summary>
	private async Task StoreDarkThemeAsync()
	{
		var config = await _configs.GetConfigAsync();
		config.Theme = "dark";
		config.LastIgnoredVersion = "1.0.2";
		await _configs.UpdateConfigAsync(config);
	}

	private static async Task RunAsync(Func<ClassicDesktopStyleApplicationLifetime, Task> job)
	{
		var desktop = new ClassicDesktopStyleApplicationLifetime();
		// The headless application is set up once without a lifetime; its setter refuses a later one.
		Lifetime.SetValue(Application.Current, desktop);
		try
		{
			await job(desktop);
		}
		finally
		{
			desktop.Dispose();
			Lifetime.SetValue(Application.Current, null);
			desktop.MainWindow?.Close();
			Application.Current.RequestedThemeVariant = ThemeVariant.Light;
		}
	}

	[AvaloniaFact]
	public async Task StartFromTheStoredTokenOpensInTheStoredTheme()
	{
		await TestSetup.StubAsync("/stub/reset", new { });
		await TestSetup.SignInAsync();
		await ConfigManager.InitializeAsync();
		await StoreDarkThemeAsync();

		// A real start loads the config, blocking the UI thread, before anything listens for its change; the listeners
		// earlier tests left would wait on that thread.
		var changed = typeof(ConfigManager).GetField(nameof(ConfigManager.Changed), BindingFlags.NonPublic | BindingFlags.Static)!;
		var listeners = changed.GetValue(null);
		changed.SetValue(null, null);
		try
		{
			await RunAsync(desktop =>
			{
				Application.Current!.OnFrameworkInitializationCompleted();
				Assert.IsType<MainWindow>(desktop.MainWindow);
				Assert.Equal(ThemeVariant.Dark, Application.Current.RequestedThemeVariant);
				return Task.CompletedTask;
			});
		}
		finally
		{
			changed.SetValue(null, listeners);
		}
	}

	[AvaloniaFact]
	public async Task LogOutSavesTheWindowWhileSignedInAndTheNextSignInLoadsTheConfig()
	{
		await TestSetup.StubAsync("/stub/reset", new { });
		var userId = await TestSetup.SignInAsync();
		await ConfigManager.InitializeAsync();
		var auth = new AuthService(new WindowsTokenStorage());

		await RunAsync(async desktop =>
		{
			var vm = new MainWindowViewModel(userId);
			desktop.MainWindow = new MainWindow { DataContext = vm, Width = 700 };
			desktop.MainWindow.Show();
			vm.LogoutCommand.Execute(null);
			Assert.True(TestSetup.WaitFor(() => desktop.MainWindow is LoginWindow && auth.GetStoredToken() == null));

			await TestSetup.SignInAsync();
			Assert.Equal(700, (await _configs.GetConfigAsync()).WindowWidth);
			await StoreDarkThemeAsync();
			var login = (LoginWindowViewModel)desktop.MainWindow.DataContext!;
			login.Email = TestSetup.Email;
			login.Password = TestSetup.Password;
			await login.LoginCommand.ExecuteAsync(null);
			Assert.IsType<MainWindow>(desktop.MainWindow);
			Assert.Equal("dark", ConfigManager.Current!.Theme);
			Assert.True(TestSetup.WaitFor(() => Application.Current!.ActualThemeVariant == ThemeVariant.Dark));
		});
	}
}
