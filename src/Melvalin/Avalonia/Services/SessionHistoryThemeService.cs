namespace Melvalin.Avalonia.Services;

/// <summary>
/// Colours of the session history views: the palette of the configured theme, or of the theme the
/// history window was opened with.
/// </summary>
internal static class SessionHistoryThemeService
{
    public static ApplicationThemePalette DefaultPalette { get; } = new();

    public static ApplicationThemePalette ResolveConfiguredPalette()
        => ApplicationThemeService.GetPalette(ApplicationThemeService.GetConfiguredTheme(AppState.Config));

    public static ApplicationThemePalette ResolvePalette(string? theme)
        => string.IsNullOrWhiteSpace(theme) ? ResolveConfiguredPalette() : ApplicationThemeService.GetPalette(theme);
}
