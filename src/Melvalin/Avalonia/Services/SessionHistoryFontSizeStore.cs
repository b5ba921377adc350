/*
 * Keeps a font size between 8 and a configurable maximum, and reads it from and saves it to the
 * app configuration.
 */
namespace Melvalin.Avalonia.Services;

internal static class SessionHistoryFontSizeStore
{
    public const int DefaultFontSize = 14;
    public const int MinimumFontSize = 8;
    private const string ConfigKey = "SessionHistoryFontSize";

    /// <summary>
    /// The maximum comes from "MaxFontSize", which defaults to 26, and is never below the minimum.
    /// </summary>
    public static int MaximumFontSize => Math.Max(MinimumFontSize, AppState.Config.GetInt("MaxFontSize", 26));

    public static int Load()
    {
        return Clamp(AppState.Config.GetInt(ConfigKey, DefaultFontSize));
    }

    public static void Save(int fontSize)
    {
        JsonConfigStore config = JsonConfigStore.Load();
        config.SetInt(ConfigKey, Clamp(fontSize));
        config.Save();
        // Replaces the shared config so that later Load calls see the saved value.
        AppState.Config = config;
    }

    /// <summary>
    /// Rounds and then clamps, so 30.4 becomes 26 with the default maximum.
    /// </summary>
    public static int Clamp(double fontSize)
    {
        return (int)Math.Clamp(Math.Round(fontSize), MinimumFontSize, MaximumFontSize);
    }
}
