/*
 * Clamps and persists the main window's visual settings. Each Save method reloads config from
 * disk, writes one key and saves. Opacity and font family then replace AppState.Config, while font
 * size reloads and returns the runtime configuration.
 */
using System;

namespace Melvalin.Avalonia.Services;

internal static class MainVisualSettingsStore
{
    public const int DefaultFontSize = 16;
    public const int MinFontSize = 8;

    public static double ClampWindowOpacity(double opacity)
    {
        // Opacity is kept between 0.20 and 1.0.
        return Math.Clamp(opacity, 0.20, 1.0);
    }

    public static int ClampFontSize(double fontSize, double maxFontSize)
    {
        // Rounds, then clamps. Example: 25.4 with max 20 gives 20. The upper bound is raised to
        // MinFontSize when maxFontSize is smaller, since Math.Clamp throws if min exceeds max, so
        // max 5 yields 8.
        return (int)Math.Clamp(Math.Round(fontSize), MinFontSize, Math.Max(MinFontSize, maxFontSize));
    }

    public static void SaveWindowOpacity(double opacity)
    {
        var config = JsonConfigStore.Load();
        // Stored rounded to three decimals, e.g. 0.87654 becomes 0.877.
        config.SetDouble("WindowOpacity", Math.Round(ClampWindowOpacity(opacity), 3));
        config.Save();
        AppState.Config = config;
    }

    public static void SaveFontFamily(string? fontFamily)
    {
        var config = JsonConfigStore.Load();
        config.SetString("FontFamily", NormalizeFontFamily(fontFamily));
        config.Save();
        AppState.Config = config;
    }

    public static RuntimeConfiguration SaveFontSize(int fontSize)
    {
        var config = JsonConfigStore.Load();
        // Only the lower bound of 8 is enforced here, with no maximum.
        config.SetInt("FontSize", Math.Max(MinFontSize, fontSize));
        config.Save();
        return AppState.ReloadRuntimeConfig();
    }

    private static string NormalizeFontFamily(string? fontFamily)
    {
        return ApplicationFontFamilySettings.Normalize(fontFamily);
    }
}
