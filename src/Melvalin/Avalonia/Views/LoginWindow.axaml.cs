/*
 * Drives a login dialog. When the window opens it pre-fills the last saved email. On submit it
 * checks the email and password locally, resolves the user's data server by email, then calls the
 * auth API. On success it stores the user and token and closes with true. Registering successfully
 * also closes with true, and the close button closes with false. The _isLoading flag is set by
 * SetLoading around each attempt and blocks a second submission while one is running.
 * Input_Changed clears any shown error.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using ChatWindow.Localization;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;

namespace Melvalin.Avalonia.Views;

public partial class LoginWindow : ProtectedWindow
{
    private readonly AuthApiService _authApiService = new();
    /// <summary>
    /// True only while RunLoginAsync is running; LoginButton_Click returns early while it is set.
    /// </summary>
    private bool _isLoading;

    public LoginWindow()
    {
        InitializeComponent();
        TranslationManager.ApplyTranslations(this);
        // With no saved value under "LastLoginEmail", the email box starts empty.
        Opened += (_, _) =>
        {
            EmailTextBox.Text = AppState.Config.GetString("LastLoginEmail", string.Empty);
            LogHelper.Log(
                $"[UserAction] Login window opened. savedEmail={LogSanitizer.MaskEmail(EmailTextBox.Text)}");
        };
    }

    /// <summary>
    /// Stays null until CloseWithResult runs, so closing the window any other way leaves it null.
    /// </summary>
    public bool? Result { get; private set; }

    private void WindowHeader_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        if (e.Source is not Control source)
            return;

        // Presses on a button, or inside one, are left alone so those buttons still receive their
        // clicks instead of starting a drag.
        if (source is Button || source.FindAncestorOfType<Button>() != null)
            return;

        BeginMoveDrag(e);
        e.Handled = true;
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        LogHelper.Log("[UserAction] Login window close clicked");
        CloseWithResult(false);
    }

    private void Input_Changed(object? sender, RoutedEventArgs e)
    {
        HideError();
    }

    private async void ForgotPasswordLink_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        LogHelper.Log("[UserAction] Forgot password link clicked");
        HideError();

        var window = new ForgotPasswordWindow();
        await window.ShowDialog(this);
    }

    private async void RegisterButton_Click(object? sender, RoutedEventArgs e)
    {
        LogHelper.Log("[UserAction] Register from login window clicked");
        HideError();

        var window = new RegisterWindow();
        var result = await window.ShowDialog<bool?>(this);

        // Only a true dialog result closes the login window; false or null leaves it open.
        if (result == true) CloseWithResult(true);
    }

    private async void LoginButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_isLoading)
            return;

        HideError();

        // The email is trimmed but the password is not, so spaces around a password are sent as
        // typed.
        var email = EmailTextBox.Text?.Trim() ?? string.Empty;
        var password = PasswordTextBox.Text ?? string.Empty;

        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            LogHelper.Log(
                $"[UserAction] Login validation failed: empty fields. email={LogSanitizer.MaskEmail(email)}");
            ShowError(TranslationManager.GetUiTranslation("login_fill_all_fields"));
            return;
        }

        if (!IsValidEmail(email))
        {
            LogHelper.Log($"[UserAction] Login validation failed: invalid email. email={LogSanitizer.MaskEmail(email)}");
            ShowError(TranslationManager.GetUiTranslation("login_invalid_email"));
            return;
        }

        await RunLoginAsync(email, password);
    }

    private async Task RunLoginAsync(string email, string password)
    {
        LogHelper.Log($"[UserAction] Login submitted. email={LogSanitizer.MaskEmail(email)}");
        SetLoading(true, TranslationManager.GetUiTranslation("login_button_loading"));

        try
        {
            // Runs before the login call; if it throws, the catch below reports it like any other
            // failure.
            await UserDataServerResolver.EnsureServerForUserByEmailAsync(email);
            var response = await _authApiService.LoginAsync(email, password);

            if (!response.Success)
            {
                LogHelper.Log(
                    $"[UserAction] Login failed. email={LogSanitizer.MaskEmail(email)}, message={LogSanitizer.Truncate(response.ErrorMessage.Or(response.Message), 200)}");
                ShowError(response.ErrorMessage.Or(response.Message).Or(TranslationManager.GetUiTranslation("login_error")));
                return;
            }

            SaveAuthenticatedUser(response.UserId, response.Email, response.Token);
            LogHelper.Log(
                $"[UserAction] Login succeeded. email={LogSanitizer.MaskEmail(response.Email)}, userId={LogSanitizer.ShortId(response.UserId)}");
            CloseWithResult(true);
        }
        catch (Exception ex)
        {
            LogHelper.Log($"[UserAction] Login flow failed. email={LogSanitizer.MaskEmail(email)}", ex);
            // The shown text is the translated prefix, then ": " and the raw exception message.
            ShowError(TranslationManager.GetUiTranslation("login_error_prefix") + ": " + ex.Message);
        }
        finally
        {
            // Runs after success, failure or exception, re-enabling both buttons and restoring the
            // button label.
            SetLoading(false, TranslationManager.GetUiTranslation("login"));
        }
    }

    private static void SaveAuthenticatedUser(string userId, string email, string token)
    {
        // Only the id, email and token come from the response, so the nickname is the fixed
        // placeholder "---".
        var info = new UserInfo
        {
            UserId = userId,
            Nickname = "---",
            Email = email,
            Token = token
        };

        UserInfoStore.SaveUserInfo(info);

        AppState.UserId = info.UserId;
        AppState.NickName = info.Nickname;
        AppState.Email = info.Email;

        // This is the server-returned email, and the Opened handler reads it back the next time
        // the window opens.
        AppState.Config.SetString("LastLoginEmail", email);
        AppState.Config.Save();
    }

    private void SetLoading(bool isLoading, string loginText)
    {
        // The flag is set directly rather than inside UiSafe.Do, so the guard in LoginButton_Click
        // applies immediately.
        _isLoading = isLoading;
        UiSafe.Do(LoginButton, () =>
        {
            LoginButton.IsEnabled = !isLoading;
            RegisterButton.IsEnabled = !isLoading;
            LoginButton.Content = loginText;
        });
    }

    private void ShowError(string message)
    {
        UiSafe.Do(ErrorText, () =>
        {
            ErrorText.Text = message;
            ErrorBorder.IsVisible = true;
        });
    }

    private void HideError()
    {
        UiSafe.Do(ErrorText, () =>
        {
            ErrorBorder.IsVisible = false;
            ErrorText.Text = string.Empty;
        });
    }

    private static bool IsValidEmail(string email)
    {
        return Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.IgnoreCase);
    }

    private void CloseWithResult(bool result)
    {
        // Result is set before Close, so it already holds the outcome when the dialog closes.
        Result = result;
        Close(result);
    }
}
