/*
 * Decides at startup whether the user is signed in. It first loads the config into shared app
 * state, then accepts a saved token that is still valid, or otherwise shows the login window. The
 * window is shown standalone or as a dialog over a given owner. Success copies the user's id,
 * nickname and email into app state.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Melvalin.Avalonia.Views;

namespace Melvalin.Avalonia.Services;

internal static class AuthStartupService
{
    public static async Task<bool> EnsureAuthenticatedAsync(Window? owner = null)
    {
        LogHelper.Log("[AuthStartup] Loading configuration and saved credentials");
        // Loaded before anything else, because the rest of the app reads settings from
        // AppState.Config.
        AppState.Config = JsonConfigStore.Load();
        var userInfo = UserInfoStore.LoadUserInfo();
        // On the saved-token path, the user's data server is also resolved before returning true.
        if (userInfo != null && JwtTokenHelper.IsTokenValid(userInfo.Token))
        {
            LogHelper.Log($"[AuthStartup] Valid saved token found. userId={LogSanitizer.ShortId(userInfo.UserId)}, email={LogSanitizer.MaskEmail(userInfo.Email)}");
            ApplyUserInfo(userInfo);
            await Melvalin.Avalonia.Rest.UserDataServerResolver.EnsureServerForUserByUserIdAsync(userInfo.UserId).ConfigureAwait(false);
            return true;
        }

        LogHelper.Log(userInfo == null
            ? "[AuthStartup] Saved credentials not found; showing login window"
            : "[AuthStartup] Saved token is missing or expired; showing login window");
        var loginWindow = new LoginWindow();
        // Any screen-capture protection failure message is shown before the login window opens.
        await ScreenCaptureProtection.ShowFailureMessageIfNeededAsync(owner);
        var result = owner == null
            ? await ShowStandaloneAsync(loginWindow)
            : await OwnedDialogHelper.ShowDialogAsync<bool?>(loginWindow, owner);
        // Re-reads the store after the window closes. Success needs both a true result and a
        // stored user with a non-blank id.
        userInfo = UserInfoStore.LoadUserInfo();
        if (result == true && userInfo != null && !string.IsNullOrWhiteSpace(userInfo.UserId))
        {
            LogHelper.Log($"[AuthStartup] Login window completed authentication. userId={LogSanitizer.ShortId(userInfo.UserId)}, email={LogSanitizer.MaskEmail(userInfo.Email)}");
            ApplyUserInfo(userInfo);
            return true;
        }

        LogHelper.Log("[AuthStartup] Login window closed without authentication");
        return false;
    }

    private static void ApplyUserInfo(UserInfo userInfo)
    {
        AppState.UserId = userInfo.UserId;
        AppState.NickName = userInfo.Nickname;
        AppState.Email = userInfo.Email;
    }

    private static Task<bool?> ShowStandaloneAsync(LoginWindow loginWindow)
    {
        var completion = new TaskCompletionSource<bool?>();
        // The task completes when the window closes, with whatever Result the window holds at that
        // point. TrySetResult ignores any later Closed events.
        loginWindow.Closed += (_, _) => completion.TrySetResult(loginWindow.Result);
        loginWindow.Show();
        return completion.Task;
    }
}
