using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Password reset over AuthApiService.RequestPasswordResetAsync; the window shows the server's
/// answer and stays open.
/// </summary>
public partial class ForgotPasswordWindow : ProtectedWindow
{
    private readonly AuthApiService _authApiService = new();

    public ForgotPasswordWindow()
    {
        InitializeComponent();
        Opened += (_, _) => EmailTextBox.Text = AppState.Config.GetString("LastLoginEmail", string.Empty);
    }

    private void WindowHeader_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        if (e.Source is Control source && (source is Button || source.FindAncestorOfType<Button>() != null))
            return;

        BeginMoveDrag(e);
        e.Handled = true;
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void SendButton_Click(object? sender, RoutedEventArgs e)
    {
        var email = EmailTextBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(email))
        {
            ShowMessage("Введите email.", false);
            return;
        }

        LogHelper.Log($"[UserAction] Password reset submitted. email={LogSanitizer.MaskEmail(email)}");
        SendButton.IsEnabled = false;
        try
        {
            await UserDataServerResolver.EnsureServerForUserByEmailAsync(email);
            var response = await _authApiService.RequestPasswordResetAsync(email);
            ShowMessage(response.Message.Or(response.Success
                ? "Инструкции по восстановлению пароля отправлены на почту."
                : "Ошибка при запросе восстановления пароля."), response.Success);
        }
        catch (Exception ex)
        {
            LogHelper.Log($"[UserAction] Password reset flow failed. email={LogSanitizer.MaskEmail(email)}", ex);
            ShowMessage("Ошибка при запросе восстановления пароля. Попробуйте позже.", false);
        }
        finally
        {
            SendButton.IsEnabled = true;
        }
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        MessageBorder.Classes.Set("error", !success);
        MessageBorder.Classes.Set("success", success);
        MessageBorder.IsVisible = true;
    }
}
