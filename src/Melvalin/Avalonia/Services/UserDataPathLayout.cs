using System.IO;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// The folder layout shared by the platform providers under one application data root.
/// </summary>
internal abstract class UserDataPathLayout : IUserDataPathProvider
{
    /// <summary>
    /// Every path below is built from this root on each read. Nothing is created on disk here.
    /// </summary>
    protected UserDataPathLayout(string applicationDataDirectory)
    {
        ApplicationDataDirectory = applicationDataDirectory;
    }

    public string ApplicationDataDirectory { get; }
    public string ConfigDirectory => Path.Combine(ApplicationDataDirectory, "config");
    public string ConfigFilePath => Path.Combine(ConfigDirectory, "config.json");
    /// <summary>
    /// Virtual so a platform provider can list more config files to read. The base layout lists
    /// only ConfigFilePath.
    /// </summary>
    public virtual IEnumerable<string> ConfigReadPaths => [ConfigFilePath];
    public string HotkeysFilePath => Path.Combine(ConfigDirectory, "hotkeys.json");
    public string HotkeysLegacyFilePath => Path.Combine(ApplicationDataDirectory, "hotkeys.json");
    /// <summary>
    /// Order matters: the file under config is listed before the one directly under the root.
    /// </summary>
    public IEnumerable<string> HotkeysReadPaths => [HotkeysFilePath, HotkeysLegacyFilePath];
    public string NotesFilePath => Path.Combine(ApplicationDataDirectory, "notes.txt");
    public string LogDirectory => Path.Combine(ApplicationDataDirectory, "log");
    public string RequestHistoryFilePath => Path.Combine(ApplicationDataDirectory, "request_history.txt");
    public string QuestionContextDirectory => Path.Combine(ApplicationDataDirectory, "context");
    public string ChatHistoryDirectory => Path.Combine(ApplicationDataDirectory, "history");
    public string SessionHistoryDirectory => Path.Combine(ApplicationDataDirectory, "sessions");
    public string ScreenshotsDirectory => Path.Combine(ApplicationDataDirectory, "screenshots");
    public string RecordsDirectory => Path.Combine(ApplicationDataDirectory, "records");
    public string AudioDirectory => Path.Combine(ApplicationDataDirectory, "audio");
}
