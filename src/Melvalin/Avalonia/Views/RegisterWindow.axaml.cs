using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Registration over AuthApiService.RegisterAsync. A successful registration signs the user in
/// (saved like a login) and closes with true; the login window then closes too.
/// </summary>
public partial class RegisterWindow : ProtectedWindow
{
    private readonly AuthApiService _authApiService = new();

    public RegisterWindow()
    {
        InitializeComponent();
    }

    private void WindowHeader_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        // A press on a button, or on anything inside one, belongs to the button and does not start
        // a window drag.
        if (e.Source is Control source && (source is Button || source.FindAncestorOfType<Button>() != null))
            return;

        BeginMoveDrag(e);
        e.Handled = true;
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        LogHelper.Log("[UserAction] Register window close clicked");
        Close(false);
    }

    private async void RegisterButton_Click(object? sender, RoutedEventArgs e)
    {
        var email = EmailTextBox.Text?.Trim() ?? string.Empty;
        var password = PasswordTextBox.Text ?? string.Empty;
        var confirmPassword = ConfirmPasswordTextBox.Text ?? string.Empty;
        // Clears the previous attempt's error before validating again.
        ErrorBorder.IsVisible = false;

        // Only email and password are required here. An empty confirmation is not rejected; it
        // goes to RegisterAsync as is.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            ShowError("Заполните все поля.");
            return;
        }

        LogHelper.Log($"[UserAction] Register submitted. email={LogSanitizer.MaskEmail(email)}");
        RegisterButton.IsEnabled = false;
        try
        {
            // Awaited before RegisterAsync. If it throws, no registration request is made and the
            // catch shows the error.
            await UserDataServerResolver.EnsureServerForUserByEmailAsync(email);
            var response = await _authApiService.RegisterAsync(email, password, confirmPassword);
            if (!response.Success)
            {
                ShowError(response.Message.Or("Ошибка регистрации. Попробуйте позже."));
                return;
            }

            // Registration yields no nickname, so "---" is saved in its place. The server's email
            // is preferred over the typed one.
            UserInfoStore.SaveUserInfo(new UserInfo
            {
                UserId = response.UserId,
                Nickname = "---",
                Email = response.Email.Or(email),
                Token = response.Token
            });
            // Saved as after a login, so the next login form has the registered email.
            AppState.Config.SetString("LastLoginEmail", response.Email.Or(email));
            AppState.Config.Save();
            Close(true);
        }
        catch (Exception ex)
        {
            LogHelper.Log($"[UserAction] Register flow failed. email={LogSanitizer.MaskEmail(email)}", ex);
            ShowError("Ошибка при регистрации: " + ex.Message);
        }
        finally
        {
            // Re-enabled on every path, including errors, so the user can retry.
            RegisterButton.IsEnabled = true;
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorBorder.IsVisible = true;
    }
}
