using System;
using Avalonia;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia;

internal sealed class Program
{
    /// <summary>
    /// Process-wide handlers and the legacy user-data import run before Avalonia starts, so the
    /// first JsonConfigStore.Load (in App) already reads the imported files.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        GlobalExceptionHandler.RegisterProcessHandlers();
        LegacyUserDataImporter.EnsureImported();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
