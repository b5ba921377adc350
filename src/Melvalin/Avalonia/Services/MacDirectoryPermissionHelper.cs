/*
 * Sets up private folders and files on macOS: directories get owner read, write and execute
 * (0700), and files get owner read and write (0600).
 */
using System.Runtime.Versioning;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Creates Velbedex folders and applies owner-only permissions to folders and files on macOS.
/// </summary>
internal static class MacDirectoryPermissionHelper
{
    public const UnixFileMode UserDirectoryPermissions =
        UnixFileMode.UserRead |
        UnixFileMode.UserWrite |
        UnixFileMode.UserExecute;

    public const UnixFileMode UserFilePermissions =
        UnixFileMode.UserRead |
        UnixFileMode.UserWrite;

    [SupportedOSPlatform("macos")]
    public static void CreateUserDirectory(string directory)
    {
        // On Unix the mode passed here is reduced by the umask and is not applied to a directory
        // that already exists. The following SetUnixFileMode call forces 0700 in both cases.
        Directory.CreateDirectory(directory, UserDirectoryPermissions);
        File.SetUnixFileMode(directory, UserDirectoryPermissions);
    }

    [SupportedOSPlatform("macos")]
    public static void SetUserFilePermissions(string path)
    {
        File.SetUnixFileMode(path, UserFilePermissions);
    }
}
