using CyroBex.Services;

namespace CyroBex.Tests;

public class ThemeSettingsTests
{
	[Fact]
	public void ShippedThemeFileGivesDarkAndLightColours()
	{
		var dark = ThemeSettingsService.GetColors("DARK");
		var light = ThemeSettingsService.GetColors("anything else");

		Assert.NotEqual(dark.WindowBackground, light.WindowBackground);
		// Null falls back to the same light instance as any name other than "DARK".
		Assert.Same(light, ThemeSettingsService.GetColors(null!));
	}
}
