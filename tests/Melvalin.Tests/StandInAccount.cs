using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Melvalin.Avalonia;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;

using static Melvalin.Tests.HeadlessUi;

namespace Melvalin.Tests;

/// <summary>
/// An account of its own for a test class on the stand-in server (stubs/start-server.sh), registered on
/// first use and signed in as the program's saved user; only the tests' own calls to the stand-in's /stub
/// endpoints give it a balance or a subscription, and each test ends with both taken away and its windows
/// closed.
/// </summary>
internal sealed class StandInAccount(string name)
{
    public const string Host = "https://api.melvalin.com";
    public static readonly HttpClient Http = new();
    public static readonly List<Window> WindowsOpened = WatchWindows();

    private string? _token;

    public string Email { get; } = $"{name}-{Guid.NewGuid():N}@example.com";
    public string? UserId { get; private set; }

    public Task Run(Func<Task> test) => HeadlessUi.Run(async () =>
    {
        if (UserId == null)
        {
            var response = await Http.PostAsJsonAsync($"{Host}/api/auth/register", new { email = Email, password = "secret", confirmPassword = "secret" });
            var account = await response.Content.ReadFromJsonAsync<JsonElement>();
            UserId = account.GetProperty("userId").GetString();
            _token = account.GetProperty("token").GetString();
        }

        try
        {
            await test();
        }
        finally
        {
            foreach (var window in WindowsOpened.Where(x => x.IsVisible).ToList())
                window.Close();
            await WaitUntilAsync(() => !AppState.SessionInProgress);
            UserInfoStore.ClearUserInfo();
            AppState.UserId = string.Empty;
            AppState.Email = string.Empty;
            await SetBalanceAsync(0);
            await SetSubscriptionAsync(0);
        }
    });

    /// <summary>
    /// Signs the account in as a saved user and starts the program, which then opens the main window
    /// straight away; the config is written first, as the start reads it from its file.
    /// </summary>
    public async Task<MainWindow> OpenMainWindowAsync(Action<JsonConfigStore>? configure = null)
    {
        UserInfoStore.SaveUserInfo(new UserInfo { UserId = UserId!, Email = Email, Token = _token! });
        var config = JsonConfigStore.Load();
        config.SetBool("TextChromePluginEnabled", false);
        config.SetBool("TelePrompterEnabled", false);
        configure?.Invoke(config);
        config.Save();

        var lifetime = new ClassicDesktopStyleApplicationLifetime();
        await App.StartAsync(lifetime);
        return Assert.IsType<MainWindow>(lifetime.MainWindow);
    }

    public Task SetBalanceAsync(long seconds) =>
        Http.PostAsJsonAsync($"{Host}/stub/balance", new { email = Email, voiceBalance = seconds });

    public async Task<DateTime?> SetSubscriptionAsync(int days)
    {
        var response = await Http.PostAsJsonAsync($"{Host}/stub/subscription", new { email = Email, days });
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        return body.GetProperty("endDate").ValueKind == JsonValueKind.Null ? null : body.GetProperty("endDate").GetDateTime();
    }

    private static List<Window> WatchWindows()
    {
        var opened = new List<Window>();
        Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (sender, _) => opened.Add((Window)sender!), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        return opened;
    }
}
