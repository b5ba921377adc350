using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ChatWindow.Localization;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;

namespace Melvalin.Avalonia;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The login window is shown before any main window exists; closing it must not end
            // the program, so shutdown stays explicit until the main window is set.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Not awaited: this method returns and the base call runs while login is still
            // pending.
            SafeTask.FireAndForget(async () =>
            {
                try
                {
                    await StartAsync(desktop);
                }
                catch (Exception ex)
                {
                    // Without a window the program would keep running unseen.
                    GlobalExceptionHandler.Report("Startup", ex);
                    // A failure after the main window is set is only reported, and the program
                    // keeps running.
                    if (desktop.MainWindow == null)
                        desktop.Shutdown(1);
                }
            }, "App.StartAsync");
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Order matters: config before language and theme that read it, login before permissions, and
    /// the main window only after both succeed.
    /// </summary>
    internal static async Task StartAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        GlobalExceptionHandler.RegisterUiThreadHandlers();
        AppState.Config = JsonConfigStore.Load();
        // Falls back to the system language when the config has no "Language" entry.
        TranslationManager.Initialize(AppState.Config.GetString("Language", TranslationManager.DetectSystemLanguage()));
        ApplicationThemeService.ApplyFromConfig(AppState.Config);

        // A refused login or missing permission ends the program with the default exit code.
        if (!await AuthStartupService.EnsureAuthenticatedAsync(null))
        {
            LogHelper.Log("[Startup] Вход не выполнен, завершение работы");
            desktop.Shutdown();
            return;
        }

        if (!await MacPermissionsStartupService.EnsureRequiredPermissionsAsync())
        {
            LogHelper.Log("[Startup] Разрешения macOS не выданы, завершение работы");
            desktop.Shutdown();
            return;
        }

        // Runs after login and reads AppState.UserId.
        await GlobalServerConfig.Instance.LoadAsync(AppState.UserId);
        // Only the AI response modes may fail here without stopping startup; other exceptions
        // reach the caller, which shuts down if no window exists yet.
        try
        {
            await AiResponseModeConfigurationService.LoadAndApplyAsync();
        }
        catch (Exception ex)
        {
            LogHelper.Log("[Startup] Не удалось загрузить режимы ответа ИИ: " + ex.Message, ex);
        }

        // Uses the language set by TranslationManager.Initialize above, so it must stay after it.
        AiModelsCache.StartWarmup(AppState.UserId, TranslationManager.GetCurrentLanguageTag());

        var mw = new MainWindow();
        desktop.MainWindow = mw;
        // From here on, closing the main window ends the program.
        desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
        mw.Show();
        // Deferred services start only once the window is shown.
        mw.StartDeferredStartupServices();
        await mw.LoadAccountStatusAsync(true);
        await MacFirstStartInvisibilityNoticeService.ShowAsync(mw);
    }
}
