/*
 * Exposes the audio directory by delegating to UserDataPaths.AudioDirectory.
 */
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Audio;

internal static class WindowsAudioSessionFilePathProvider
{
    public static string AudioDirectory => UserDataPaths.AudioDirectory;
}
