using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;

namespace Melvalin.Avalonia.Views
{
    /// <summary>
    /// Per-platform sizes for the bottom segmented action window.
    /// </summary>
    interface IBottomSegmentedActionWindowPlatformMetrics
    {
        int WindowHeightPixels { get; }

        Thickness ContentPadding { get; }

        double LabelFontSize { get; }

        Thickness LabelMargin { get; }
    }
}
