/*
 * Returns constant macOS sizing values for the bottom segmented action window.
 */
using Avalonia;

namespace Melvalin.Avalonia.Views;

internal sealed class MacBottomSegmentedActionWindowPlatformMetrics : IBottomSegmentedActionWindowPlatformMetrics
{
    public int WindowHeightPixels => 50;

    /// <summary>
    /// The order is left, top, right, bottom, so only the bottom edge gets 6.
    /// </summary>
    public Thickness ContentPadding => new(5, 5, 5, 6);

    public double LabelFontSize => 13;

    public Thickness LabelMargin => new(10, 0);
}
