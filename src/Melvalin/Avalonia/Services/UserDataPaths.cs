/*
 * Exposes per-user storage locations as static properties that all forward to one
 * platform-specific provider, chosen on first access and reused afterwards; directory creation
 * goes through a separate helper on macOS.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Services;

internal static class UserDataPaths
{
    /// <summary>
    /// Lazy defers platform detection until a path is first read, and its default thread-safe mode
    /// means concurrent first reads share one provider; an unsupported OS throws from that first
    /// read, and Lazy caches the exception so later reads rethrow it.
    /// </summary>
    private static readonly Lazy<IUserDataPathProvider> Provider = new(CreateProvider);

    public static string ApplicationDataDirectory => Provider.Value.ApplicationDataDirectory;
    public static string ConfigDirectory => Provider.Value.ConfigDirectory;
    public static string ConfigFilePath => Provider.Value.ConfigFilePath;
    public static IEnumerable<string> ConfigReadPaths => Provider.Value.ConfigReadPaths;
    public static string HotkeysFilePath => Provider.Value.HotkeysFilePath;
    public static string HotkeysLegacyFilePath => Provider.Value.HotkeysLegacyFilePath;
    public static IEnumerable<string> HotkeysReadPaths => Provider.Value.HotkeysReadPaths;
    public static string NotesFilePath => Provider.Value.NotesFilePath;
    public static string LogDirectory => Provider.Value.LogDirectory;
    public static string RequestHistoryFilePath => Provider.Value.RequestHistoryFilePath;
    public static string QuestionContextDirectory => Provider.Value.QuestionContextDirectory;
    public static string ChatHistoryDirectory => Provider.Value.ChatHistoryDirectory;
    public static string SessionHistoryDirectory => Provider.Value.SessionHistoryDirectory;
    public static string ScreenshotsDirectory => Provider.Value.ScreenshotsDirectory;
    public static string RecordsDirectory => Provider.Value.RecordsDirectory;
    public static string AudioDirectory => Provider.Value.AudioDirectory;

    /// <summary>
    /// Callers should use this rather than Directory.CreateDirectory so that macOS goes through
    /// MacDirectoryPermissionHelper; elsewhere an existing directory is left as is.
    /// </summary>
    public static void CreateDirectory(string directory)
    {
     if (OperatingSystem.IsMacOS())
     {
      MacDirectoryPermissionHelper.CreateUserDirectory(directory);
      return;
     }

     Directory.CreateDirectory(directory);
    }

    /// <summary>
    /// macOS is checked first and gets its own layout.
    /// </summary>
    private static IUserDataPathProvider CreateProvider()
    {
     if (OperatingSystem.IsMacOS())
      return new MacUserDataPathProvider();
     // Linux stands in for the Windows host and takes its layout.
     if (OperatingSystem.IsWindows() || OperatingSystem.IsLinux())
      return new WindowsUserDataPathProvider();

     // Any OS other than Windows, macOS or Linux ends up here.
     throw new PlatformNotSupportedException("User data paths are supported only on Windows and macOS.");
    }
}
