/*
 * Reads the show-audio-equalizer flag from the JSON config, passing false as the fallback value.
 */
namespace Melvalin.Avalonia.Services;

internal static class AudioEqualizerSettings
{
    public const string ConfigKey = "ShowAudioEqualizer";
    public const bool DefaultEnabled = false;

    public static bool IsEnabled(JsonConfigStore config)
    {
        return config.GetBool(ConfigKey, DefaultEnabled);
    }
}
