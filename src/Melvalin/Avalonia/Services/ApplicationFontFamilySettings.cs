/*
 * Resolves a font-family setting: a blank value means Inter, and names matching Inter map to the
 * bundled font, either as FontFamily.Default or as its resource source, while any other name
 * passes through trimmed.
 */
using Avalonia.Media;

namespace Melvalin.Avalonia.Services;

internal static class ApplicationFontFamilySettings
{
    public const string InterFontFamilyName = "Inter";
    public const string DefaultFontFamilyName = InterFontFamilyName;
    internal const string InterFontFamilySource = "fonts:Inter#Inter";

    public static string Normalize(string fontFamily)
    {
        return string.IsNullOrWhiteSpace(fontFamily) ? DefaultFontFamilyName : fontFamily.Trim();
    }

    public static FontFamily Create(string fontFamily)
    {
        var normalized = Normalize(fontFamily);
        return IsBundled(normalized)
            ? FontFamily.Default
            : new FontFamily(normalized);
    }

    /// <summary>
    /// Compares after trimming and ignores case, so " inter " also counts as bundled.
    /// </summary>
    public static bool IsBundled(string fontFamily)
    {
        return string.Equals(Normalize(fontFamily), InterFontFamilyName, StringComparison.OrdinalIgnoreCase);
    }

    internal static string ResolveSource(string fontFamily)
    {
        var normalized = Normalize(fontFamily);
        return IsBundled(normalized) ? InterFontFamilySource : normalized;
    }
}
