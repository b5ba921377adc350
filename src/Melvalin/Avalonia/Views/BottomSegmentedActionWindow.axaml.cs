using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;

namespace Melvalin.Avalonia.Views
{
    /// <summary>
    /// One clickable part of the strip: its id, its text and the share of the strip's width it
    /// spans (from StartShare to EndShare, each from 0 to 1).
    /// </summary>
    internal sealed record BottomSegmentedActionRegion(
        string ActionId,
        string Text,
        double StartShare,
        double EndShare,
        bool IsPrimary);

    internal sealed class BottomSegmentedActionRequestedEventArgs : EventArgs
    {
        public BottomSegmentedActionRequestedEventArgs(string actionId)
        {
            ActionId = actionId;
        }

        public string ActionId { get; }
    }

    /// <summary>
    /// A borderless always-on-top strip near the bottom of the screen, split into action regions;
    /// a click on a region raises ActionRequested with its id.
    /// </summary>
    internal class BottomSegmentedActionWindow : ProtectedWindow
    {
        private static readonly IBottomSegmentedActionWindowPlatformMetrics Metrics = OperatingSystem.IsMacOS()
            ? new MacBottomSegmentedActionWindowPlatformMetrics()
            : new DefaultBottomSegmentedActionWindowPlatformMetrics();

        protected BottomSegmentedActionWindow(IReadOnlyList<BottomSegmentedActionRegion> regions)
        {
            WindowDecorations = WindowDecorations.None;
            CanResize = false;
            ShowInTaskbar = false;
            Topmost = true;
            ShowActivated = true;
            WindowStartupLocation = WindowStartupLocation.Manual;

            var grid = new Grid { Margin = Metrics.ContentPadding };
            foreach (var region in regions)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition(Math.Max(0, region.EndShare - region.StartShare), GridUnitType.Star));
                var button = new Button
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(2, 0),
                    Padding = new Thickness(0),
                    // A label wider than its region is scaled down to fit rather than cut.
                    Content = new Viewbox
                    {
                        StretchDirection = global::Avalonia.Media.StretchDirection.DownOnly,
                        Child = new TextBlock
                        {
                            Text = region.Text,
                            FontSize = Metrics.LabelFontSize,
                            Margin = Metrics.LabelMargin
                        }
                    }
                };
                if (region.IsPrimary)
                    button.Classes.Add("primary");
                var actionId = region.ActionId;
                button.Click += (_, _) => ActionRequested?.Invoke(this, new BottomSegmentedActionRequestedEventArgs(actionId));
                Grid.SetColumn(button, grid.ColumnDefinitions.Count - 1);
                grid.Children.Add(button);
            }

            Content = grid;
        }

        public event EventHandler<BottomSegmentedActionRequestedEventArgs>? ActionRequested;

        /// <summary>
        /// Spans the anchor's width from startShare to endShare and sits at the bottom of the
        /// working area of the screen the anchor is on.
        /// </summary>
        protected void PlaceAtBottom(Window anchor, double startShare, double endShare)
        {
            var scaling = anchor.DesktopScaling;
            var anchorWidth = (int)Math.Round(anchor.Bounds.Width * scaling);
            var screen = anchor.Screens.ScreenFromWindow(anchor) ?? anchor.Screens.Primary ?? anchor.Screens.All.FirstOrDefault();
            var area = screen?.WorkingArea ?? new PixelRect(anchor.Position, new PixelSize(anchorWidth, Metrics.WindowHeightPixels));
            var left = anchor.Position.X + (int)Math.Round(anchorWidth * startShare);
            var width = Math.Max(1, (int)Math.Round(anchorWidth * (endShare - startShare)));
            Width = width / scaling;
            Height = Metrics.WindowHeightPixels / scaling;
            Position = new PixelPoint(left, area.Bottom - Metrics.WindowHeightPixels);
        }
    }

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
