using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using ChatWindow.Localization;
using Melvalin.Avalonia;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;

using static Melvalin.Tests.HeadlessUi;

namespace Melvalin.Tests;

/// <summary>
/// The program's start (App.StartAsync) and its login window, driven headless. The sign-in tests
/// talk to the stand-in server (stubs/start-server.sh) and use its account from
/// stubs/server/users.json.
/// </summary>
[Collection("UserData")]
public sealed class StartupTests
{
    /// <summary>
    /// This list is static, so it is shared by every test in the class and emptied between tests.
    /// </summary>
    private static readonly List<Window> OpenedWindows = [];
    /// <summary>
    /// The class handler is registered only once per process. A second registration would add every
    /// window twice.
    /// </summary>
    private static bool _watchingWindows;

    [Fact]
    public Task StartWithoutSavedUserShowsLoginWindowAndClosingItEndsTheProgram() => RunAsync(async () =>
    {
        var lifetime = new TestLifetime();
        var start = App.StartAsync(lifetime);

        // The newest visible login window is taken, since closed ones stay in the list until it is
        // cleared.
        var login = await WaitForAsync(() => OpenedWindows.OfType<LoginWindow>().LastOrDefault(x => x.IsVisible));
        Click(login.CloseButton);
        // StartAsync completes only after the login window is closed.
        await start;

        Assert.True(lifetime.ShutdownCalled);
        Assert.Null(lifetime.MainWindow);
        Assert.False(AppState.IsAuthenticated);
    });

    [Fact]
    public Task SignInWithStandInAccountSetsUserAndOpensMainWindow() => RunAsync(async () =>
    {
        var (email, password, userId) = ReadStandInAccount();
        var lifetime = new TestLifetime();
        var start = App.StartAsync(lifetime);

        var login = await WaitForAsync(() => OpenedWindows.OfType<LoginWindow>().LastOrDefault(x => x.IsVisible));
        login.EmailTextBox.Text = email;
        login.PasswordTextBox.Text = password;
        Click(login.LoginButton);

        var mainWindow = await WaitForAsync(() => lifetime.MainWindow as MainWindow);
        Assert.True(mainWindow.IsVisible);
        Assert.False(login.IsVisible);
        Assert.Equal(userId, AppState.UserId);
        Assert.Equal(email, AppState.Email);
        Assert.Equal(userId, UserInfoStore.LoadUserInfo()?.UserId);

        await start;
        Assert.False(lifetime.ShutdownCalled);
        mainWindow.Close();
    });

    [Fact]
    public Task LoginWithEmptyFieldsShowsErrorWithoutCallingServer() => RunAsync(async () =>
    {
        var login = new LoginWindow();
        login.Show();
        login.EmailTextBox.Text = "  ";
        login.PasswordTextBox.Text = "secret";
        Click(login.LoginButton);
        // WaitForAsync keeps waiting until the lambda returns something other than null.
        await WaitForAsync(() => login.ErrorBorder.IsVisible ? login : null);

        Assert.Equal(TranslationManager.GetUiTranslation("login_fill_all_fields"), login.ErrorText.Text);
        Assert.True(login.LoginButton.IsEnabled);
        Assert.Null(login.Result);
        login.Close();
    });

    [Fact]
    public Task LoginWithWrongPasswordShowsServerErrorAndSavesNoUser() => RunAsync(async () =>
    {
        var (email, password, _) = ReadStandInAccount();
        var login = new LoginWindow();
        login.Show();
        login.EmailTextBox.Text = email;
        login.PasswordTextBox.Text = password + "-wrong";
        Click(login.LoginButton);
        await WaitForAsync(() => login.ErrorBorder.IsVisible && login.LoginButton.IsEnabled ? login : null);

        Assert.False(string.IsNullOrWhiteSpace(login.ErrorText.Text));
        // Differing from the generic login_error text shows the message came from the server.
        Assert.NotEqual(TranslationManager.GetUiTranslation("login_error"), login.ErrorText.Text);
        Assert.Null(UserInfoStore.LoadUserInfo());
        Assert.False(AppState.IsAuthenticated);
        Assert.True(login.IsVisible);
        login.Close();
    });

    /// <summary>
    /// Each test starts signed out and leaves no window open and no user signed in.
    /// </summary>
    private static Task RunAsync(Func<Task> test)
    {
        return HeadlessUi.Run(async () =>
        {
            if (!_watchingWindows)
            {
                _watchingWindows = true;
                Window.WindowOpenedEvent.AddClassHandler(
                    typeof(Window),
                    (sender, _) => OpenedWindows.Add((Window)sender!),
                    RoutingStrategies.Direct | RoutingStrategies.Bubble);
            }

            // Cleanup runs before as well as after the test, so a test that failed earlier cannot
            // leave a user signed in.
            SignOutAndCloseWindows();
            try
            {
                await test();
            }
            finally
            {
                SignOutAndCloseWindows();
            }
        });
    }

    private static void SignOutAndCloseWindows()
    {
        // A snapshot is taken before any window is closed.
        foreach (var window in OpenedWindows.Where(x => x.IsVisible).ToList())
            window.Close();
        OpenedWindows.Clear();
        UserInfoStore.ClearUserInfo();
        AppState.UserId = string.Empty;
        AppState.Email = string.Empty;
    }


    private static (string Email, string Password, string UserId) ReadStandInAccount()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the build output folder until stubs/server/users.json is found. If none is
        // found, directory is null and the assert fails.
        while (directory != null && !File.Exists(Path.Combine(directory.FullName, "stubs", "server", "users.json")))
            directory = directory.Parent;
        Assert.NotNull(directory);

        using var users = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory.FullName, "stubs", "server", "users.json")));
        // The first account in the file is the one used.
        var user = users.RootElement[0];
        return (user.GetProperty("email").GetString()!, user.GetProperty("password").GetString()!, user.GetProperty("userId").GetString()!);
    }

    /// <summary>
    /// The desktop lifetime the program runs under, not started: the test reads what the start
    /// sets on it and whether it asked to end the program.
    /// </summary>
    private sealed class TestLifetime : ClassicDesktopStyleApplicationLifetime
    {
        public TestLifetime()
        {
            // Exit being raised is taken as the start asking to end the program.
            Exit += (_, _) => ShutdownCalled = true;
        }

        public bool ShutdownCalled { get; private set; }
    }
}
