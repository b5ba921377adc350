/*
 * Builds the settings window's whole look in code. It sets window-level properties first, then
 * adds the styles to window.Styles, then builds the visual tree from a root border down to the OK
 * button. The tree is a two-row, three-column grid: a 28-pixel header holds the title, a read-only
 * user-id box and a close button, and below it sit a 220-pixel navigation column, a one-pixel
 * divider column and a content area with a scrolling host and a Cancel/OK row. Controls other code
 * must reach are registered in one NameScope, which is attached to the window only at the end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using System;
using Path = Avalonia.Controls.Shapes.Path;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Окно настроек — все секции доступны в навигационном сайдбаре.
/// </summary>
public partial class SettingsWindow : ProtectedWindow
{
    /// <summary>
    /// Fills the given window in place. Each control is created, opened with BeginInit, attached to
    /// its parent, configured, and closed with EndInit once its children are done, so the init
    /// calls nest like the tree. Styles are added before any control is created, so they are
    /// already in the window's style collection when the tree is built.
    /// </summary>
    private static void PopulateComponent(
        System.IServiceProvider serviceProvider,
        SettingsWindow window)
    {
        // Collects every named control. It stays detached from the window until all names are
        // registered.
        var nameScope = new NameScope();

        // Paired with the EndInit on the window at the end, so the window raises Initialized only
        // after the whole tree has been built.
        window.BeginInit();
        window.Title = "Настройки";
        window.Width = 900d;
        window.Height = 690d;
        window.CanResize = false;
        // With no system decorations there is no native title bar or close box; the HeaderBar and
        // CloseButton built below take their place.
        window.WindowDecorations = WindowDecorations.None;
        window.ShowInTaskbar = false;
        // Centres the window over the window that owns it.
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Alpha 0 leaves the window surface itself transparent, so the visible fill comes from
        // rootBorder's brush; the blur hint can only show where that brush is not opaque.
        window.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
        window.TransparencyLevelHint = new[] { WindowTransparencyLevel.Blur };
        // The URI serves only as the base for resolving the family; the family is looked up by the
        // name Segoe UI.
        window.FontFamily = new FontFamily(new Uri("avares://velbedex/Views/SettingsWindow.axaml"), "Segoe UI");
        window.FontSize = 13d;

        // Applies to every TextBlock in the window. Values set locally on a control, such as the
        // title's own Foreground, take precedence over these setters.
        var textBlockStyle = new Style(x => x.OfType<TextBlock>());
        textBlockStyle.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("SettingsForegroundBrush")));
        textBlockStyle.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        window.Styles.Add(textBlockStyle);

        // Matches only the Button named CloseButton. At 36x28 it fits the 28-pixel header row, and
        // with padding, border and corners zeroed the hover fill covers the whole button.
        var closeButtonStyle = new Style(x => x.OfType<Button>().Name("CloseButton"));
        closeButtonStyle.Add(new Setter(Layoutable.WidthProperty, 36d));
        closeButtonStyle.Add(new Setter(Layoutable.HeightProperty, 28d));
        closeButtonStyle.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)));
        closeButtonStyle.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
        closeButtonStyle.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)));
        closeButtonStyle.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0, 0, 0, 0)));
        closeButtonStyle.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AppCloseButtonForegroundBrush")));
        closeButtonStyle.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        closeButtonStyle.Add(new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        window.Styles.Add(closeButtonStyle);

        // Added after the base close-button style, so while the pointer is over the button its
        // opaque background and white foreground replace the base values; the cross icon follows
        // through its Fill binding.
        var closeButtonHoverStyle = new Style(x => x.OfType<Button>().Name("CloseButton").Class(":pointerover"));
        closeButtonHoverStyle.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFEF4444u)));
        closeButtonHoverStyle.Add(new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFFu)));
        window.Styles.Add(closeButtonHoverStyle);

        // Fill is bound to the Foreground of the nearest ancestor Button, so the cross takes
        // whatever foreground the close-button styles set, including white on hover. Uniform
        // stretch scales the geometry into 13x13 without distorting it.
        var closePathStyle = new Style(x => x.OfType<Path>().Class("close-path"));
        closePathStyle.Add(new Setter(Layoutable.WidthProperty, 13d));
        closePathStyle.Add(new Setter(Layoutable.HeightProperty, 13d));
        closePathStyle.Add(new Setter(Shape.StretchProperty, Stretch.Uniform));
        closePathStyle.Add(new Setter(Shape.FillProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
        }));
        window.Styles.Add(closePathStyle);

        // Any Button with the header-icon class becomes a 20x20 square whose control template is
        // replaced by HeaderIconTemplate. How these Background, BorderBrush and Foreground values
        // appear depends on what that template draws.
        var headerIconStyle = new Style(x => x.OfType<Button>().Class("header-icon"));
        headerIconStyle.Add(new Setter(Layoutable.WidthProperty, 20d));
        headerIconStyle.Add(new Setter(Layoutable.HeightProperty, 20d));
        headerIconStyle.Add(new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 5, 0)));
        headerIconStyle.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)));
        headerIconStyle.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SettingsInputBackgroundBrush")));
        headerIconStyle.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("SettingsButtonBorderBrush")));
        headerIconStyle.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
        headerIconStyle.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0, 0, 0, 0)));
        headerIconStyle.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SettingsForegroundBrush")));
        headerIconStyle.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        headerIconStyle.Add(new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        headerIconStyle.Add(new Setter(TemplatedControl.TemplateProperty, HeaderIconTemplate));
        window.Styles.Add(headerIconStyle);

        // Swaps in the header brush on hover. It wins over the base header-icon background because
        // it is added later.
        var headerIconHoverStyle = new Style(x => x.OfType<Button>().Class("header-icon").Class(":pointerover"));
        headerIconHoverStyle.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SettingsHeaderBackgroundBrush")));
        window.Styles.Add(headerIconHoverStyle);

        // Same ancestor-foreground binding as close-path, for paths marked header-path-icon, sized
        // 16x16 so they fit inside a 20x20 header-icon button.
        var headerPathIconStyle = new Style(x => x.OfType<Path>().Class("header-path-icon"));
        headerPathIconStyle.Add(new Setter(Layoutable.WidthProperty, 16d));
        headerPathIconStyle.Add(new Setter(Layoutable.HeightProperty, 16d));
        headerPathIconStyle.Add(new Setter(Shape.StretchProperty, Stretch.Uniform));
        headerPathIconStyle.Add(new Setter(Shape.FillProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
        }));
        window.Styles.Add(headerPathIconStyle);

        // Navigation entries fill the width of their column, are 32 pixels high, keep their
        // content left-aligned, and stay transparent until selected.
        var navButtonStyle = new Style(x => x.OfType<Button>().Class("nav-button"));
        navButtonStyle.Add(new Setter(Layoutable.HeightProperty, 32d));
        navButtonStyle.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
        navButtonStyle.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
        navButtonStyle.Add(new Setter(Layoutable.MarginProperty, new Thickness(0, 2, 0, 2)));
        navButtonStyle.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 0, 8, 0)));
        navButtonStyle.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
        navButtonStyle.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)));
        navButtonStyle.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6, 6, 6, 6)));
        window.Styles.Add(navButtonStyle);

        // Requires both classes, so an entry is highlighted by adding or removing the selected
        // class. Border thickness stays 0, so the BorderBrush set here is not drawn.
        var navButtonSelectedStyle = new Style(x => x.OfType<Button>().Class("nav-button").Class("selected"));
        navButtonSelectedStyle.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SettingsNavSelectedBrush")));
        navButtonSelectedStyle.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)));
        navButtonSelectedStyle.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("SettingsBorderBrush")));
        window.Styles.Add(navButtonSelectedStyle);

        // Base look for every TextBox. The read-only user-id box overrides Background,
        // BorderThickness and Foreground with local values.
        var textBoxStyle = new Style(x => x.OfType<TextBox>());
        textBoxStyle.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SettingsInputBackgroundBrush")));
        textBoxStyle.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SettingsForegroundBrush")));
        textBoxStyle.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("SettingsButtonBorderBrush")));
        textBoxStyle.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
        textBoxStyle.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6, 6, 6, 6)));
        textBoxStyle.Add(new Setter(Layoutable.MinHeightProperty, 26d));
        textBoxStyle.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 2, 8, 2)));
        textBoxStyle.Add(new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        window.Styles.Add(textBoxStyle);

        // Matches only TextBoxes with AcceptsReturn set to true. Because it comes after the
        // general TextBox style, its values win: padding 8,2,8,2 becomes 8,6,8,6 and text sits at
        // the top instead of the centre.
        var multilineTextBoxStyle = new Style(x => x.OfType<TextBox>().PropertyEquals(TextBox.AcceptsReturnProperty, true));
        multilineTextBoxStyle.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 6, 8, 6)));
        multilineTextBoxStyle.Add(new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Top));
        window.Styles.Add(multilineTextBoxStyle);

        // Gives ComboBoxes the same input brushes, 1-pixel border and 6-pixel corners as
        // TextBoxes, with a 28-pixel minimum height and medium weight.
        var comboBoxStyle = new Style(x => x.OfType<ComboBox>());
        comboBoxStyle.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SettingsInputBackgroundBrush")));
        comboBoxStyle.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SettingsForegroundBrush")));
        comboBoxStyle.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("SettingsButtonBorderBrush")));
        comboBoxStyle.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
        comboBoxStyle.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6, 6, 6, 6)));
        comboBoxStyle.Add(new Setter(Layoutable.MinHeightProperty, 28d));
        comboBoxStyle.Add(new Setter(TemplatedControl.FontSizeProperty, 13d));
        comboBoxStyle.Add(new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium));
        window.Styles.Add(comboBoxStyle);

        // Reaches into the ComboBox template for a Border named Background. These setters take
        // effect only if the applied template has such a part, and they recolour that border, not
        // the ComboBox's own Background.
        var comboBoxHoverStyle = new Style(x => x.OfType<ComboBox>().Class(":pointerover").Template().OfType<Border>().Name("Background"));
        comboBoxHoverStyle.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SettingsButtonHoverBrush")));
        comboBoxHoverStyle.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("SettingsButtonBorderBrush")));
        window.Styles.Add(comboBoxHoverStyle);

        // Targets the same template part while the ComboBox is pressed; only the fill is set here.
        var comboBoxPressedStyle = new Style(x => x.OfType<ComboBox>().Class(":pressed").Template().OfType<Border>().Name("Background"));
        comboBoxPressedStyle.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SettingsButtonPressedBrush")));
        window.Styles.Add(comboBoxPressedStyle);

        // Any ListBoxItem anywhere under a ListBox with the templates-list class gets a 30-pixel
        // row. MinHeight is set too because a larger theme MinHeight would otherwise override the
        // fixed Height.
        var templatesListItemStyle = new Style(x => x.OfType<ListBox>().Class("templates-list").Descendant().OfType<ListBoxItem>());
        templatesListItemStyle.Add(new Setter(Layoutable.HeightProperty, 30d));
        templatesListItemStyle.Add(new Setter(Layoutable.MinHeightProperty, 30d));
        templatesListItemStyle.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 0, 10, 0)));
        templatesListItemStyle.Add(new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        window.Styles.Add(templatesListItemStyle);

        // Outermost element and the window's Content. Its one-pixel border outlines the
        // undecorated window.
        var rootBorder = new Border();
        rootBorder.BeginInit();
        window.Content = rootBorder;
        rootBorder.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("SettingsBorderBrush"));
        rootBorder.BorderThickness = new Thickness(1, 1, 1, 1);
        rootBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SettingsWindowBackgroundBrush"));
        rootBorder.CornerRadius = new CornerRadius(0, 0, 0, 0);
        rootBorder.Margin = new Thickness(0, 0, 0, 0);

        // Rows are a 28-pixel header and the rest; columns are 220 pixels of navigation, a 1-pixel
        // divider and the remaining width. Example: 900 wide minus 2 border pixels is 898, and 898
        // - 221 leaves 677 pixels for column 2.
        var rootGrid = new Grid();
        rootGrid.BeginInit();
        rootBorder.Child = rootGrid;
        rootGrid.RowDefinitions = new RowDefinitions
        {
            new RowDefinition(new GridLength(28, GridUnitType.Pixel)),
            new RowDefinition(new GridLength(1, GridUnitType.Star))
        };
        rootGrid.ColumnDefinitions = new ColumnDefinitions
        {
            new ColumnDefinition(new GridLength(220, GridUnitType.Pixel)),
            new ColumnDefinition(new GridLength(1, GridUnitType.Pixel)),
            new ColumnDefinition(new GridLength(1, GridUnitType.Star))
        };
        // This brush fills the whole grid, so inside the border line it paints over rootBorder's
        // background.
        rootGrid.Bind(Panel.BackgroundProperty, new DynamicResourceExtension("SettingsContentBackgroundBrush"));
        // Keeps children, such as a wide content page, from drawing outside the grid.
        rootGrid.ClipToBounds = true;

        // ColumnSpan 3 stretches the header across all three root columns. Its own columns give
        // the title all leftover width and size the user-id box and close button to their content.
        var headerBar = new Grid();
        headerBar.BeginInit();
        rootGrid.Children.Add(headerBar);
        headerBar.Name = "HeaderBar";
        nameScope.Register("HeaderBar", headerBar);
        Grid.SetRow(headerBar, 0);
        Grid.SetColumnSpan(headerBar, 3);
        headerBar.Bind(Panel.BackgroundProperty, new DynamicResourceExtension("SettingsHeaderBackgroundBrush"));
        headerBar.ColumnDefinitions = new ColumnDefinitions
        {
            new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
            new ColumnDefinition(GridLength.Auto),
            new ColumnDefinition(GridLength.Auto)
        };

        var titleTextBlock = new TextBlock();
        titleTextBlock.BeginInit();
        headerBar.Children.Add(titleTextBlock);
        titleTextBlock.Text = "Настройки";
        titleTextBlock.VerticalAlignment = VerticalAlignment.Center;
        titleTextBlock.Margin = new Thickness(12, 0, 0, 0);
        titleTextBlock.FontSize = 12d;
        titleTextBlock.FontWeight = FontWeight.SemiBold;
        titleTextBlock.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SettingsForegroundBrush"));
        titleTextBlock.EndInit();

        // Read-only, borderless and transparent, so it reads as plain text while the value can
        // still be selected and copied. It sits in auto-sized column 1, so its fixed 340-pixel
        // width sets that column's width.
        var userIdTextBox = new TextBox();
        userIdTextBox.BeginInit();
        headerBar.Children.Add(userIdTextBox);
        userIdTextBox.Name = "UiUserIdTextBox";
        nameScope.Register("UiUserIdTextBox", userIdTextBox);
        Grid.SetColumn(userIdTextBox, 1);
        userIdTextBox.Width = 340d;
        userIdTextBox.MaxWidth = 520d;
        userIdTextBox.Height = 20d;
        userIdTextBox.VerticalAlignment = VerticalAlignment.Center;
        userIdTextBox.FontSize = 10d;
        userIdTextBox.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SettingsMutedBrush"));
        userIdTextBox.Margin = new Thickness(0, 0, 5, 0);
        userIdTextBox.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
        userIdTextBox.BorderThickness = new Thickness(0, 0, 0, 0);
        userIdTextBox.IsReadOnly = true;
        userIdTextBox.EndInit();

        // Stretch fills the auto column and header row; the actual 36x28 size comes from the
        // CloseButton style.
        var closeButton = new Button();
        closeButton.BeginInit();
        headerBar.Children.Add(closeButton);
        closeButton.Name = "CloseButton";
        nameScope.Register("CloseButton", closeButton);
        Grid.SetColumn(closeButton, 2);
        closeButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        closeButton.VerticalAlignment = VerticalAlignment.Stretch;
        // Hit testing is off on the icon so hover and clicks land on the button itself. The
        // geometry is parsed from the path-markup string in CrossIconPathData.
        var closePath = new Path();
        closePath.BeginInit();
        closeButton.Content = closePath;
        closePath.Classes.Add("close-path");
        closePath.IsHitTestVisible = false;
        closePath.Data = Geometry.Parse(CrossIconPathData);
        closePath.EndInit();
        closeButton.EndInit();
        headerBar.EndInit();

        // Body's left column, with no children when this method returns. Top alignment stacks
        // entries from the top, and the transparent background, unlike a null one, makes the whole
        // panel hit-testable.
        var navPanel = new StackPanel();
        navPanel.BeginInit();
        rootGrid.Children.Add(navPanel);
        navPanel.Name = "NavPanel";
        nameScope.Register("NavPanel", navPanel);
        Grid.SetRow(navPanel, 1);
        Grid.SetColumn(navPanel, 0);
        navPanel.VerticalAlignment = VerticalAlignment.Top;
        navPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
        navPanel.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
        navPanel.Margin = new Thickness(8, 8, 6, 8);
        navPanel.EndInit();

        // Vertical rule in the one-pixel column, painted with the same brush as the window border.
        var divider = new Border();
        divider.BeginInit();
        rootGrid.Children.Add(divider);
        Grid.SetRow(divider, 1);
        Grid.SetColumn(divider, 1);
        divider.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SettingsBorderBrush"));
        divider.Width = 1d;
        divider.Margin = new Thickness(10, 0, 10, 0);
        divider.EndInit();

        // Row 1 is sized to the button row and row 0 takes the rest, so Cancel and OK stay pinned
        // at the bottom while row 0 scrolls.
        var contentGrid = new Grid();
        contentGrid.BeginInit();
        rootGrid.Children.Add(contentGrid);
        Grid.SetRow(contentGrid, 1);
        Grid.SetColumn(contentGrid, 2);
        contentGrid.Margin = new Thickness(12, 12, 12, 20);
        contentGrid.RowDefinitions = new RowDefinitions
        {
            new RowDefinition(new GridLength(1, GridUnitType.Star)),
            new RowDefinition(GridLength.Auto)
        };
        contentGrid.ClipToBounds = true;

        // The vertical scrollbar appears only when a page is taller than the area. Disabling
        // horizontal scrolling makes the ScrollViewer give its content the viewport width, so
        // pages must fit across rather than scroll sideways.
        var contentScrollViewer = new ScrollViewer();
        contentScrollViewer.BeginInit();
        contentGrid.Children.Add(contentScrollViewer);
        Grid.SetRow(contentScrollViewer, 0);
        contentScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        contentScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        contentScrollViewer.ClipToBounds = true;

        // Named host for the page shown in the content area. It stretches across the available
        // width up to 600 pixels: in the 677-pixel column, minus 24 pixels of margin, about 653
        // pixels are available, so the 600 cap applies.
        var contentHost = new ContentControl();
        contentHost.BeginInit();
        contentScrollViewer.Content = contentHost;
        contentHost.Name = "ContentHost";
        nameScope.Register("ContentHost", contentHost);
        contentHost.HorizontalAlignment = HorizontalAlignment.Stretch;
        contentHost.MaxWidth = 600d;
        contentHost.ClipToBounds = true;
        contentHost.EndInit();
        contentScrollViewer.EndInit();

        // Right-aligned horizontal row under the scroll area; the 10-pixel top margin separates it
        // from the content.
        var buttonsPanel = new StackPanel();
        buttonsPanel.BeginInit();
        contentGrid.Children.Add(buttonsPanel);
        Grid.SetRow(buttonsPanel, 1);
        buttonsPanel.Orientation = Orientation.Horizontal;
        buttonsPanel.HorizontalAlignment = HorizontalAlignment.Right;
        buttonsPanel.VerticalAlignment = VerticalAlignment.Bottom;
        buttonsPanel.Margin = new Thickness(0, 10, 0, 0);

        // Registered by name like the other controls that code must reach. The 6-pixel right
        // margin spaces it from OK, and it carries the secondary class.
        var cancelButton = new Button();
        cancelButton.BeginInit();
        buttonsPanel.Children.Add(cancelButton);
        cancelButton.Name = "CancelButton";
        nameScope.Register("CancelButton", cancelButton);
        cancelButton.Content = "Отмена";
        cancelButton.Width = 100d;
        cancelButton.Height = 32d;
        cancelButton.Margin = new Thickness(0, 0, 6, 0);
        cancelButton.Classes.Add("secondary");
        cancelButton.EndInit();

        // Added after Cancel, so it appears to the right of Cancel in the horizontal row.
        var okButton = new Button();
        okButton.BeginInit();
        buttonsPanel.Children.Add(okButton);
        okButton.Name = "OkButton";
        nameScope.Register("OkButton", okButton);
        okButton.Content = "OK";
        okButton.Width = 100d;
        okButton.Height = 32d;
        okButton.EndInit();

        // These EndInit calls close the containers in reverse order of their BeginInit calls,
        // innermost first, ending with the window.
        buttonsPanel.EndInit();
        contentGrid.EndInit();
        rootGrid.EndInit();
        rootBorder.EndInit();
        window.EndInit();

        // The scope is attached only after every name above is registered. Complete then marks it
        // finished, so name lookups on the window resolve against the full set.
        NameScope.SetNameScope(window, nameScope);
        nameScope.Complete();
    }
}
