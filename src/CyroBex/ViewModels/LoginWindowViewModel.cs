/*
 * Backs a login window. It checks the email and password fields, calls the auth service, and on
 * success passes the returned user id to a callback supplied by whoever created it. Observable
 * properties drive the busy and error state the view shows. A second command opens a registration
 * page in the system browser.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyroBex.Services;
using CyroBex.Utils;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace CyroBex.ViewModels;

public partial class LoginWindowViewModel : ViewModelBase
{
    private readonly AuthService _authService;
    /// <summary>
    /// Optional; when null, a successful login still completes but nothing further runs.
    /// </summary>
    private readonly Func<string, Task>? _onLoginSuccess;
    private Avalonia.Controls.Window? _window;

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    public string LoginButtonText => IsLoading ? "Вход..." : "Войти";

    public LoginWindowViewModel(AuthService? authService = null, Func<string, Task>? onLoginSuccess = null)
    {
        // Without an injected service, one is built with a token store chosen by OS.
        _authService = authService ?? CreateAuthService();
        _onLoginSuccess = onLoginSuccess;
    }

    public void SetWindow(Avalonia.Controls.Window window)
    {
        _window = window;
    }

    /// <summary>
    /// Picks the token store by OS: macOS has its own, every other OS uses the Windows one.
    /// </summary>
    private static AuthService CreateAuthService()
    {
        ITokenStorage tokenStorage = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) 
            ? new WindowsTokenStorage() 
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                ? new MacOSTokenStorage()
                : new WindowsTokenStorage();
        
        return new AuthService(tokenStorage);
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        // Whitespace-only input counts as empty, so the service is never called for it and the
        // error appears without IsLoading changing.
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
        {
            Logger.Debug("Попытка входа с пустыми полями");
            ShowError("Пожалуйста, заполните все поля");
            return;
        }

        Logger.Info($"Попытка входа для email: {Email}");

        // Clearing the previous error before the call keeps an old message from showing during or
        // after a new attempt.
        IsLoading = true;
        HasError = false;
        ErrorMessage = string.Empty;

        try
        {
            var result = await _authService.LoginAsync(Email, Password);
            
            // A null result ends the attempt silently: no callback runs and HasError stays false.
            if (result != null)
            {
                Logger.Info($"Вход выполнен успешно, userId: {result.UserId}");
                Logger.Debug("Вызов onLoginSuccess");
                if (_onLoginSuccess != null)
                {
                    // Awaited inside the try, so an exception from the callback is caught below
                    // and shown as a login error too.
                    await _onLoginSuccess(result.UserId);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"Ошибка входа для email: {Email}", ex);
            // The exception's own message becomes the text the user sees.
            ShowError(ex.Message);
        }
        finally
        {
            // Runs on success, failure and null result alike, so the busy state cannot stay stuck
            // on.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void OpenRegister()
    {
        const string registerUrl = "https://portal.example/register";
        
        Logger.Debug($"Открытие браузера для регистрации: {registerUrl}");
        
        try
        {
            // Открываем браузер для регистрации
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // UseShellExecute lets the OS hand the address to its default browser instead of
                // trying to run it as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = registerUrl,
                    UseShellExecute = true
                });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // On macOS the open command does the handoff to the browser.
                Process.Start("open", registerUrl);
            }
            else
            {
                // Linux
                Process.Start(new ProcessStartInfo
                {
                    FileName = registerUrl,
                    UseShellExecute = true
                });
            }
            
            Logger.Info("Браузер успешно открыт для регистрации");
        }
        catch (Exception ex)
        {
            Logger.Error("Ошибка открытия браузера для регистрации", ex);
            // A failed launch is reported through the same error fields as login errors.
            ShowError($"Не удалось открыть браузер: {ex.Message}");
        }
    }

    private void ShowError(string message)
    {
        // The message is set before the flag, so anything reacting to HasError already sees the
        // new text.
        ErrorMessage = message;
        HasError = true;
    }
}
