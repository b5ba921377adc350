using System.IO;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// %APPDATA%\Melvalin. A config left beside the program by older versions is still read when the
/// user folder has none.
/// </summary>
internal sealed class WindowsUserDataPathProvider : UserDataPathLayout
{
    public WindowsUserDataPathProvider()
        : base(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), Const.APP_NAME))
    {
    }

    public override IEnumerable<string> ConfigReadPaths =>
    [
        ConfigFilePath,
        Path.Combine(AppContext.BaseDirectory, "config", "config.json"),
        Path.Combine(AppContext.BaseDirectory, "config.json")
    ];
}
