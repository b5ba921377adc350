/*
 * On macOS, audio session files live in the user-data audio directory.
 */
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Audio;

internal static class MacAudioSessionFilePathProvider
{
    public static string AudioDirectory => UserDataPaths.AudioDirectory;
}
