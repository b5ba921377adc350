/*
 * Supplies fixed default layout values for the bottom segmented action window and the settings
 * window through their platform metrics interfaces.
 */
using Avalonia;

namespace Melvalin.Avalonia.Views;

internal sealed class DefaultBottomSegmentedActionWindowPlatformMetrics : IBottomSegmentedActionWindowPlatformMetrics
{
    public int WindowHeightPixels => 100;

    public Thickness ContentPadding => new(8, 8, 8, 12);

    public double LabelFontSize => 16;

    /// <summary>
    /// The two-argument Thickness sets 18 on the left and right and 0 on the top and bottom.
    /// </summary>
    public Thickness LabelMargin => new(18, 0);
}

internal sealed class DefaultSettingsWindowPlatformMetrics : ISettingsWindowPlatformMetrics
{
    public double WindowHeight => 690;
}
