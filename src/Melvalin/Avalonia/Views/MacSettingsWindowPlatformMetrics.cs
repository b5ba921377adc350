/*
 * Gives the macOS settings window a fixed height of 710.
 */
using Avalonia.Controls;

namespace Melvalin.Avalonia.Views;

internal sealed class MacSettingsWindowPlatformMetrics : ISettingsWindowPlatformMetrics
{
    public double WindowHeight => 710;
}
