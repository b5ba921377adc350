/*
 * Exposes the directories and file paths where the app keeps config, hotkeys, notes, logs,
 * history, screenshots, recordings and audio. Config and hotkeys each pair a single file path with
 * a sequence of read paths, and hotkeys also name a legacy file.
 */
using System.Collections.Generic;

namespace Melvalin.Avalonia.Services
{
    interface IUserDataPathProvider
    {
        string ApplicationDataDirectory { get; }

        string ConfigDirectory { get; }

        string ConfigFilePath { get; }

        IEnumerable<string> ConfigReadPaths { get; }

        string HotkeysFilePath { get; }

        string HotkeysLegacyFilePath { get; }

        IEnumerable<string> HotkeysReadPaths { get; }

        string NotesFilePath { get; }

        string LogDirectory { get; }

        string RequestHistoryFilePath { get; }

        string QuestionContextDirectory { get; }

        string ChatHistoryDirectory { get; }

        string SessionHistoryDirectory { get; }

        string ScreenshotsDirectory { get; }

        string RecordsDirectory { get; }

        string AudioDirectory { get; }
    }
}
