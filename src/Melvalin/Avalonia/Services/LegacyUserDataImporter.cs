/*
 * On macOS only, this copies user data once from older locations into the locations that
 * UserDataPaths gives. The older locations are the app's base directory and the current working
 * directory. EnsureImported uses a static flag and a lock so the work runs at most once per
 * process, and it swallows any failure. A marker file in the application data directory stops
 * repeat imports on later launches once a run has finished. Single files are copied only when the
 * destination is missing, taking the first source that exists. Directories are merged from every
 * existing source without overwriting files already present.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Melvalin.Avalonia.Services;

internal static class LegacyUserDataImporter
{
    private const string ImportMarkerFileName = ".legacy-import-complete";
    private static readonly object Sync = new();
    /// <summary>
    /// Set even when the import throws, so a failed attempt is not retried in this process; the
    /// marker file is not written in that case, so the next launch tries again.
    /// </summary>
    private static bool _importCompleted;

    public static void EnsureImported()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }

        // Unlocked fast path; the flag is checked again under the lock so two concurrent callers
        // cannot both run the import.
        if (_importCompleted)
        {
            return;
        }

        lock (Sync)
        {
            if (_importCompleted)
            {
                return;
            }

            try
            {
                ImportKnownData();
            }
            catch
            {
                // Old bundle data must not prevent launch.
            }

            _importCompleted = true;
        }
    }

    private static void ImportKnownData()
    {
        var destinationRoot = UserDataPaths.ApplicationDataDirectory;
        UserDataPaths.CreateDirectory(destinationRoot);

        var marker = Path.Combine(destinationRoot, ImportMarkerFileName);
        // The marker is the cross-launch guard: once present, no source is read again even if new
        // legacy files appear.
        if (File.Exists(marker))
        {
            return;
        }

        var bundleDirectory = AppContext.BaseDirectory;
        var workingDirectory = Directory.GetCurrentDirectory();
        // Sources are listed in priority order, and the first existing one wins; for the config,
        // the bundle's config subfolder is preferred over the bundle root.
        ImportFile(
            UserDataPaths.ConfigFilePath,
            Path.Combine(bundleDirectory, "config", "config.json"),
            Path.Combine(bundleDirectory, "config.json"));
        ImportFile(
            UserDataPaths.HotkeysFilePath,
            Path.Combine(bundleDirectory, "config", "hotkeys.json"),
            Path.Combine(bundleDirectory, "hotkeys.json"));
        ImportFile(
            UserDataPaths.NotesFilePath,
            Path.Combine(bundleDirectory, "notes.txt"),
            Path.Combine(workingDirectory, "notes.txt"));

        // UniquePaths drops the working-directory candidate when it resolves to the same full path
        // as the bundle one, e.g. when the app is started from its own folder, so a tree is not
        // merged twice.
        ImportDirectory(
            UserDataPaths.LogDirectory,
            UniquePaths(Path.Combine(bundleDirectory, "log"), Path.Combine(workingDirectory, "log")));
        ImportDirectory(
            UserDataPaths.QuestionContextDirectory,
            UniquePaths(Path.Combine(bundleDirectory, "context"), Path.Combine(workingDirectory, "context")));
        ImportDirectory(
            UserDataPaths.ChatHistoryDirectory,
            UniquePaths(Path.Combine(bundleDirectory, "history"), Path.Combine(workingDirectory, "history")));
        ImportDirectory(
            UserDataPaths.ScreenshotsDirectory,
            UniquePaths(Path.Combine(bundleDirectory, "screenshots"), Path.Combine(workingDirectory, "screenshots")));
        ImportDirectory(
            UserDataPaths.RecordsDirectory,
            UniquePaths(Path.Combine(bundleDirectory, "records"), Path.Combine(workingDirectory, "records")));
        ImportDirectory(
            UserDataPaths.AudioDirectory,
            UniquePaths(Path.Combine(bundleDirectory, "audio"), Path.Combine(workingDirectory, "audio")));

        // Written only after every import above has returned without throwing; the content is a
        // round-trip timestamp, and only the file's existence is checked.
        File.WriteAllText(marker, DateTimeOffset.Now.ToString("O"));
    }

    private static void ImportFile(string destinationPath, params string[] sourcePaths)
    {
        // An existing destination is never replaced, and in that case the sources are not
        // inspected at all.
        if (File.Exists(destinationPath))
        {
            return;
        }

        foreach (var sourcePath in UniquePaths(sourcePaths))
        {
            if (!File.Exists(sourcePath))
            {
                continue;
            }

            var directory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(directory))
            {
                UserDataPaths.CreateDirectory(directory);
            }

            // Without an overwrite flag; the destination was checked missing above.
            File.Copy(sourcePath, destinationPath);
            return;
        }
    }

    /// <summary>
    /// Unlike ImportFile, every existing source is merged, and where two sources share a relative
    /// path, the first source's copy stays because CopyDirectory skips existing files.
    /// </summary>
    private static void ImportDirectory(string destinationDirectory, IEnumerable<string> sourceDirectories)
    {
        foreach (var sourceDirectory in sourceDirectories)
        {
            if (!Directory.Exists(sourceDirectory))
            {
                continue;
            }

            CopyDirectory(sourceDirectory, destinationDirectory);
        }
    }

    private static void CopyDirectory(string sourceDirectory, string destinationDirectory)
    {
        UserDataPaths.CreateDirectory(destinationDirectory);

        // Subdirectories are created first so that empty folders in the source are reproduced too.
        foreach (var directory in Directory.EnumerateDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(sourceDirectory, directory);
            UserDataPaths.CreateDirectory(Path.Combine(destinationDirectory, relativePath));
        }

        foreach (var file in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(sourceDirectory, file);
            var destinationPath = Path.Combine(destinationDirectory, relativePath);
            var destinationParent = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(destinationParent))
            {
                UserDataPaths.CreateDirectory(destinationParent);
            }

            // Existing destination files are kept, so data already in the new location is never
            // overwritten.
            if (!File.Exists(destinationPath))
            {
                File.Copy(file, destinationPath);
            }
        }
    }

    /// <summary>
    /// Lazily yields full paths, skipping blank entries and duplicates compared case-insensitively;
    /// relative paths resolve against the current directory, so "log" and "./log" count as one.
    /// </summary>
    private static IEnumerable<string> UniquePaths(params string[] paths)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            var full = Path.GetFullPath(path);
            if (seen.Add(full))
            {
                yield return full;
            }
        }
    }
}
