/*
 * Forces the configured interface mode to Mini, writing the config only when needed.
 */
using System;

namespace Melvalin.Avalonia.Services;

internal static class InterfaceModeSettings
{
    public const string ConfigKey = "InterfaceMode";
    public const string Mini = "Mini";

    public static string Normalize(string mode)
    {
        return Mini;
    }

    public static bool IsMini(string mode)
    {
        return string.Equals(Normalize(mode), Mini, StringComparison.OrdinalIgnoreCase);
    }

    public static bool EnsureMini(JsonConfigStore config)
    {
        // Mini is the read fallback and case is ignored, so "mini" is left as is; the method
        // returns true only after a write.
        if (string.Equals(config.GetString(ConfigKey, Mini), Mini, StringComparison.OrdinalIgnoreCase))
            return false;

        config.SetString(ConfigKey, Mini);
        return true;
    }
}
