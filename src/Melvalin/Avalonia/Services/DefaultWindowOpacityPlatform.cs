/*
 * Applies window opacity by setting Opacity to the value clamped by
 * MainVisualSettingsStore.ClampWindowOpacity.
 */
using Avalonia;
using Avalonia.Controls;

namespace Melvalin.Avalonia.Services;

internal sealed class DefaultWindowOpacityPlatform : IWindowOpacityPlatform
{
    public void Apply(Window window, double opacity)
    {
        window.Opacity = MainVisualSettingsStore.ClampWindowOpacity(opacity);
    }
}
