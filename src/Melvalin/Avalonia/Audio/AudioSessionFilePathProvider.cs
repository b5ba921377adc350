/*
 * Picks the audio session directory for the running OS: Windows and Linux use the Windows
 * provider's path, macOS uses the Mac provider's, and any other platform throws
 * PlatformNotSupportedException.
 */
using System;

namespace Melvalin.Avalonia.Audio;

internal static class AudioSessionFilePathProvider
{
    public static string AudioDirectory
    {
        get
        {
            if (OperatingSystem.IsWindows() || OperatingSystem.IsLinux())
            {
                return WindowsAudioSessionFilePathProvider.AudioDirectory;
            }

            if (OperatingSystem.IsMacOS())
            {
                return MacAudioSessionFilePathProvider.AudioDirectory;
            }

            throw new PlatformNotSupportedException("Audio session file path is supported only on Windows and macOS.");
        }
    }
}
