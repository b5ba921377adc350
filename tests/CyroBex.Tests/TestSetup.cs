using System.Net.Http.Json;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using CyroBex.Services;

[assembly: AvaloniaTestApplication(typeof(CyroBex.Tests.TestSetup))]
// One application for the run: resetting the UI thread between tests races with the program's
// timers and sockets that post to it, and a post that lands in the gap hangs the next test.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyroBex.Tests;

/// <summary>
/// Hosts the program's App headless and reaches the stand-in server's test-only endpoints.
/// </summary>
public static class TestSetup
{
	public const string Email = "user@example.com";
	public const string Password = "secret";

	public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

	public static async Task StubAsync(string path, object body)
	{
		using var http = new HttpClient();
		(await http.PostAsJsonAsync("https://api.voicehub.example" + path, body)).EnsureSuccessStatusCode();
	}

	public static async Task<string> SignInAsync()
	{
		var token = await new AuthService(new WindowsTokenStorage()).LoginAsync(Email, Password);
		return token.UserId;
	}

	/// <summary>Runs the UI loop until the condition holds or the time is up.</summary>
	public static bool WaitFor(Func<bool> condition, int seconds = 10)
	{
		var until = DateTime.UtcNow.AddSeconds(seconds);
		while (!condition())
		{
			if (DateTime.UtcNow > until)
				return false;
			Dispatcher.UIThread.RunJobs();
			Thread.Sleep(20);
		}
		return true;
	}
}
