/*
 * Builds the template editor window's whole visual tree in code and publishes its named controls
 * through a name scope. BuildLayout sets the window chrome and lays out a three-row grid of
 * header, scrolling body and footer. It places each control in a grid cell or panel, registers the
 * named ones in a fresh NameScope and wires click handlers. AddWindowStyles runs early in
 * BuildLayout and adds the style rules that the class names given to controls depend on.
 * BindResource ties a property to a theme resource key so colours follow resource changes. Every
 * registration must happen before the scope is completed at the end of BuildLayout.
 */
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Melvalin.Avalonia.Services;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace Melvalin.Avalonia.Views;

internal partial class TemplateEditorWindow : ProtectedWindow {
    /// <summary>
    /// Builds every control and attaches the name scope to the window only at the very end. A
    /// control can be found by name only if it was passed to Register, so unnamed controls such as
    /// the Cancel, Save and Add buttons cannot be looked up that way.
    /// </summary>
    private void BuildLayout() {
        // Collects the named controls while the tree is built. Avalonia rejects registrations once
        // a scope is completed, so it is completed only after the last Register call.
        var nameScope = new NameScope();

        // Uses the control's Name as the key, so Name must be set before calling. Registering a
        // different control under a name that is already taken throws.
        void Register(Control control) => nameScope.Register(control.Name!, control);

        Title = "Создание шаблона";
        Width = 760;
        Height = 610;
        MinWidth = 680;
        MinHeight = 560;
        // Width and Height fix the opening size at 760×610. With CanResize false the user cannot
        // drag the edges, so the minimums bound only sizes set from code.
        CanResize = false;
        // No system title bar or frame is drawn; the 28-pixel header row and CloseButton built
        // below take that role.
        WindowDecorations = WindowDecorations.None;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The window itself is transparent, with a blur hint the platform may honour; the visible
        // fill comes from rootBorder's and rootGrid's resource-bound brushes.
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Blur };
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;

        // The classes assigned below (field-label, compact-input, compact-combo, separator and so
        // on) get their look only from the rules this call adds.
        AddWindowStyles();

        var rootBorder = new Border {
            BorderThickness = new Thickness(1)
        };
        // The 1-pixel outline and the fill follow the BorderBrush and WindowBackgroundBrush
        // resources through dynamic bindings.
        BindResource(rootBorder, Border.BorderBrushProperty, "BorderBrush");
        BindResource(rootBorder, Border.BackgroundProperty, "WindowBackgroundBrush");
        Content = rootBorder;

        // Sets a fixed 28-pixel header, a body that takes the leftover height and a footer sized
        // to its content. At 610 high, the 1-pixel border leaves 608. The footer is 32 for the
        // buttons plus a 12 bottom margin, or 44, so the body row gets 608 - 28 - 44 = 536.
        var rootGrid = new Grid {
            RowDefinitions = new RowDefinitions("28,*,Auto"),
            ClipToBounds = true
        };
        BindResource(rootGrid, Panel.BackgroundProperty, "ContentBackgroundBrush");
        rootBorder.Child = rootGrid;

        // Header
        var headerBar = new Grid {
            Name = "HeaderBar",
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        // Registered so the header can be found by name. Its star column gives the title all the
        // width the Auto close-button column does not use.
        Register(headerBar);
        Grid.SetRow(headerBar, 0);
        BindResource(headerBar, Panel.BackgroundProperty, "HeaderBackgroundBrush");
        rootGrid.Children.Add(headerBar);

        var titleTextBlock = new TextBlock {
            Name = "TitleTextBlock",
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Created without text and registered, so its Text can be set by name lookup.
        Register(titleTextBlock);
        Grid.SetColumn(titleTextBlock, 0);
        BindResource(titleTextBlock, TextBlock.ForegroundProperty, "ForegroundBrush");
        headerBar.Children.Add(titleTextBlock);

        // Stretches to fill its Auto column; the CloseButton style sizes it to 36×28, the same
        // height as the header row. The icon has IsHitTestVisible false so clicks land on the
        // button. The close-path style binds the icon's Fill to this button's Foreground, so the
        // white hover foreground also recolours the icon.
        var closeButton = new Button {
            Name = "CloseButton",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Content = new ShapePath {
                Classes = { "close-path" },
                IsHitTestVisible = false,
                Data = Geometry.Parse("M19,6.41L17.59,5L12,10.59L6.41,5L5,6.41L10.59,12L5,17.59L6.41,19L12,13.41L17.59,19L19,17.59L13.41,12L19,6.41Z")
            }
        };
        Register(closeButton);
        Grid.SetColumn(closeButton, 1);
        headerBar.Children.Add(closeButton);

        // Body
        var scrollViewer = new ScrollViewer {
            Margin = new Thickness(12),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetRow(scrollViewer, 1);
        rootGrid.Children.Add(scrollViewer);

        var body = new StackPanel();
        scrollViewer.Content = body;

        // Uses a fixed 120-pixel label column and a stretching field column; with 10 pixels of
        // column spacing, every field starts 130 pixels from the left.
        var generalGrid = new Grid {
            ColumnDefinitions = new ColumnDefinitions("120,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 10,
            RowSpacing = 8
        };
        body.Children.Add(generalGrid);

        var nameLabel = new TextBlock { Classes = { "field-label" }, Text = "Название:" };
        Grid.SetRow(nameLabel, 0);
        Grid.SetColumn(nameLabel, 0);
        generalGrid.Children.Add(nameLabel);

        var nameTextBox = new TextBox { Name = "NameTextBox", Classes = { "compact-input" } };
        Register(nameTextBox);
        Grid.SetRow(nameTextBox, 0);
        Grid.SetColumn(nameTextBox, 1);
        generalGrid.Children.Add(nameTextBox);

        var answerTypeLabel = new TextBlock { Classes = { "field-label" }, Text = "Длина ответа" };
        Grid.SetRow(answerTypeLabel, 1);
        Grid.SetColumn(answerTypeLabel, 0);
        generalGrid.Children.Add(answerTypeLabel);

        // With a fixed width and left alignment, the combo stays 180 pixels wide instead of
        // stretching across the field column.
        var answerTypeComboBox = new ComboBox {
            Name = "AnswerTypeComboBox",
            Classes = { "compact-combo" },
            Width = 180,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Register(answerTypeComboBox);
        Grid.SetRow(answerTypeComboBox, 1);
        Grid.SetColumn(answerTypeComboBox, 1);
        generalGrid.Children.Add(answerTypeComboBox);

        body.Children.Add(new Border { Classes = { "separator" } });

        body.Children.Add(new TextBlock { Classes = { "section-title" }, Text = "Генерация описания из резюме" });

        // Five columns hold the label (120), the size combo (135), the file button (116) and the
        // generate button (180). The path text fills whatever width is left.
        var cvGrid = new Grid {
            ColumnDefinitions = new ColumnDefinitions("120,135,116,180,*"),
            ColumnSpacing = 10
        };
        body.Children.Add(cvGrid);

        var cvTextSizeLabel = new TextBlock { Classes = { "field-label" }, Text = "Длина описания:" };
        Grid.SetColumn(cvTextSizeLabel, 0);
        cvGrid.Children.Add(cvTextSizeLabel);

        var cvTextSizeComboBox = new ComboBox { Name = "CvTextSizeComboBox", Classes = { "compact-combo" } };
        Register(cvTextSizeComboBox);
        Grid.SetColumn(cvTextSizeComboBox, 1);
        cvGrid.Children.Add(cvTextSizeComboBox);

        var selectCvFileButton = new Button {
            Name = "SelectCvFileButton",
            Classes = { "compact-button" },
            Content = "Выбрать файл"
        };
        Register(selectCvFileButton);
        Grid.SetColumn(selectCvFileButton, 2);
        selectCvFileButton.Click += SelectCvFileButton_Click;
        cvGrid.Children.Add(selectCvFileButton);

        var generateCvDescriptionButton = new Button {
            Name = "GenerateCvDescriptionButton",
            Classes = { "compact-button" },
            Content = "Сгенерировать",
            IsEnabled = false
        };
        Register(generateCvDescriptionButton);
        Grid.SetColumn(generateCvDescriptionButton, 3);
        generateCvDescriptionButton.Click += GenerateCvDescriptionButton_Click;
        cvGrid.Children.Add(generateCvDescriptionButton);

        // The star column can be narrow, so long paths are cut with an ellipsis rather than
        // wrapped onto extra lines.
        var cvFilePathTextBlock = new TextBlock {
            Name = "CvFilePathTextBlock",
            Text = "Файл не выбран",
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Register(cvFilePathTextBlock);
        Grid.SetColumn(cvFilePathTextBlock, 4);
        BindResource(cvFilePathTextBlock, TextBlock.ForegroundProperty, "MutedBrush");
        cvGrid.Children.Add(cvFilePathTextBlock);

        // Left margin 130 equals the 120 label column plus 10 spacing, which lines the bar up
        // under the size combo. It runs an indeterminate animation but stays hidden until
        // IsVisible is set.
        var cvGenerationProgressBar = new ProgressBar {
            Name = "CvGenerationProgressBar",
            Width = 160,
            Height = 16,
            Margin = new Thickness(130, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            IsIndeterminate = true,
            IsVisible = false
        };
        Register(cvGenerationProgressBar);
        body.Children.Add(cvGenerationProgressBar);

        body.Children.Add(new Border { Classes = { "separator" } });

        // Foreign interview settings
        var foreignHeader = new StackPanel {
            Orientation = Orientation.Horizontal,
            Height = 30,
            VerticalAlignment = VerticalAlignment.Center
        };
        foreignHeader.Children.Add(new TextBlock {
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Text = "Настройки иностранных интервью"
        });
        // The chevron-path style scales this shape to 12×8. No style here changes it with the
        // toggle state.
        foreignHeader.Children.Add(new ShapePath {
            Classes = { "chevron-path" },
            VerticalAlignment = VerticalAlignment.Center,
            Data = Geometry.Parse("M0,0 L6,6 L12,0 Z")
        });

        // A ToggleButton starts unchecked, so the settings panel below starts hidden. Clicking the
        // header flips IsChecked, which drives the panel through the binding.
        var foreignSettingsToggle = new ToggleButton {
            Name = "ForeignSettingsToggle",
            Classes = { "foreign-toggle" },
            Content = foreignHeader
        };
        Register(foreignSettingsToggle);
        body.Children.Add(foreignSettingsToggle);

        var foreignSettingsPanel = new StackPanel {
            Name = "ForeignSettingsPanel",
            Margin = new Thickness(0, 8, 0, 0),
            Spacing = 8
        };
        Register(foreignSettingsPanel);
        // The toggle is named as the binding Source because the panel's data context is not the
        // toggle. While IsChecked is false, the whole foreign settings block is hidden.
        foreignSettingsPanel.Bind(Visual.IsVisibleProperty, new Binding("IsChecked") { Source = foreignSettingsToggle });
        body.Children.Add(foreignSettingsPanel);

        // Four columns hold the 300-pixel label, the 150-pixel text box and the 90-pixel Add
        // button, with the rest left empty.
        var audioLanguageGrid = new Grid {
            ColumnDefinitions = new ColumnDefinitions("300,150,90,*"),
            ColumnSpacing = 10
        };
        foreignSettingsPanel.Children.Add(audioLanguageGrid);

        var audioLanguageLabel = new TextBlock {
            Classes = { "field-label" },
            Text = "Языки, которые будут встречаться в аудио:"
        };
        Grid.SetColumn(audioLanguageLabel, 0);
        audioLanguageGrid.Children.Add(audioLanguageLabel);

        var audioLanguageTextBox = new TextBox { Name = "AudioLanguageTextBox", Classes = { "compact-input" } };
        Register(audioLanguageTextBox);
        Grid.SetColumn(audioLanguageTextBox, 1);
        audioLanguageGrid.Children.Add(audioLanguageTextBox);

        var addAudioLanguageButton = new Button { Classes = { "compact-button" }, Content = "Добавить" };
        Grid.SetColumn(addAudioLanguageButton, 2);
        addAudioLanguageButton.Click += AddAudioLanguageButton_Click;
        audioLanguageGrid.Children.Add(addAudioLanguageButton);

        // Left margin 310 is the 300 label column plus 10 spacing, so the list sits under the text
        // box. This method assigns no ItemsSource or item template to it.
        var audioLanguagesItemsControl = new ItemsControl {
            Name = "AudioLanguagesItemsControl",
            Margin = new Thickness(310, 0, 0, 0)
        };
        Register(audioLanguagesItemsControl);
        foreignSettingsPanel.Children.Add(audioLanguagesItemsControl);

        // The first column is 300 wide, like the audio language grid, so these fields line up with
        // the audio text box at 310 pixels.
        var translationGrid = new Grid {
            ColumnDefinitions = new ColumnDefinitions("300,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            ColumnSpacing = 10,
            RowSpacing = 8
        };
        foreignSettingsPanel.Children.Add(translationGrid);

        var sourceLanguageLabel = new TextBlock { Classes = { "field-label" }, Text = "Язык ответа:" };
        Grid.SetRow(sourceLanguageLabel, 0);
        Grid.SetColumn(sourceLanguageLabel, 0);
        translationGrid.Children.Add(sourceLanguageLabel);

        // Width 230 with left alignment keeps the box from stretching across the star column; the
        // other two language boxes use the same width.
        var sourceLanguageTextBox = new TextBox {
            Name = "SourceLanguageTextBox",
            Classes = { "compact-input" },
            Width = 230,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Register(sourceLanguageTextBox);
        Grid.SetRow(sourceLanguageTextBox, 0);
        Grid.SetColumn(sourceLanguageTextBox, 1);
        translationGrid.Children.Add(sourceLanguageTextBox);

        var recognizedTranslationLanguageLabel = new TextBlock {
            Classes = { "field-label" },
            Text = "Переводить распознаваемый текст на"
        };
        Grid.SetRow(recognizedTranslationLanguageLabel, 1);
        Grid.SetColumn(recognizedTranslationLanguageLabel, 0);
        translationGrid.Children.Add(recognizedTranslationLanguageLabel);

        var recognizedTranslationLanguageTextBox = new TextBox {
            Name = "RecognizedTranslationLanguageTextBox",
            Classes = { "compact-input" },
            Width = 230,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Register(recognizedTranslationLanguageTextBox);
        Grid.SetRow(recognizedTranslationLanguageTextBox, 1);
        Grid.SetColumn(recognizedTranslationLanguageTextBox, 1);
        translationGrid.Children.Add(recognizedTranslationLanguageTextBox);

        var recognizedTranslationModeLabel = new TextBlock {
            Name = "RecognizedTranslationModeLabel",
            Classes = { "field-label" },
            Text = "Режим перевода:"
        };
        // Registered by name, unlike most labels here, so it can be looked up later.
        Register(recognizedTranslationModeLabel);
        Grid.SetRow(recognizedTranslationModeLabel, 2);
        Grid.SetColumn(recognizedTranslationModeLabel, 0);
        translationGrid.Children.Add(recognizedTranslationModeLabel);

        // Uses 370 pixels, wider than the language boxes beside it.
        var recognizedModeComboBox = new ComboBox {
            Name = "RecognizedModeComboBox",
            Classes = { "compact-combo" },
            Width = 370,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Register(recognizedModeComboBox);
        Grid.SetRow(recognizedModeComboBox, 2);
        Grid.SetColumn(recognizedModeComboBox, 1);
        translationGrid.Children.Add(recognizedModeComboBox);

        var translationLanguageLabel = new TextBlock {
            Classes = { "field-label" },
            Text = "Также в ответе дать перевод вопроса на"
        };
        Grid.SetRow(translationLanguageLabel, 3);
        Grid.SetColumn(translationLanguageLabel, 0);
        translationGrid.Children.Add(translationLanguageLabel);

        var translationLanguageTextBox = new TextBox {
            Name = "TranslationLanguageTextBox",
            Classes = { "compact-input" },
            Width = 230,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Register(translationLanguageTextBox);
        Grid.SetRow(translationLanguageTextBox, 3);
        Grid.SetColumn(translationLanguageTextBox, 1);
        translationGrid.Children.Add(translationLanguageTextBox);

        // Starts hidden. Margin 310 aligns it with the field column. The hint class gives it
        // 11-point wrapped text in the AppPositiveBrush colour.
        var recognizedTranslationHintTextBlock = new TextBlock {
            Name = "RecognizedTranslationHintTextBlock",
            Classes = { "hint" },
            Margin = new Thickness(310, 0, 0, 0),
            Text = "Автоматический перевод асинхронный - будет запускаться либо после паузы (русскоязычная и мультиязычная), либо после окончания периода (мультиязычная (запись)), либо при нажатии кнопки получения ответа.",
            IsVisible = false
        };
        Register(recognizedTranslationHintTextBlock);
        foreignSettingsPanel.Children.Add(recognizedTranslationHintTextBlock);

        body.Children.Add(new Border { Classes = { "separator" } });

        // Description
        var descriptionHeaderGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        body.Children.Add(descriptionHeaderGrid);

        var descriptionLabel = new TextBlock {
            Name = "DescriptionLabel",
            Classes = { "section-title" },
            Text = "Описание (используется нейронной сетью для ответа):"
        };
        Register(descriptionLabel);
        Grid.SetColumn(descriptionLabel, 0);
        descriptionHeaderGrid.Children.Add(descriptionLabel);

        // The bottom margin of 8 matches the section-title style's bottom margin, so the counter
        // and the label keep the same vertical offset in the row.
        var descriptionCounterText = new TextBlock {
            Name = "DescriptionCounterText",
            FontSize = 12,
            Margin = new Thickness(10, 0, 0, 8)
        };
        Register(descriptionCounterText);
        Grid.SetColumn(descriptionCounterText, 1);
        BindResource(descriptionCounterText, TextBlock.ForegroundProperty, "MutedBrush");
        descriptionHeaderGrid.Children.Add(descriptionCounterText);

        // Fixed at 205 pixels high, so long text scrolls inside the box rather than growing the
        // body. AcceptsReturn lets Enter insert line breaks and also makes the AcceptsReturn style
        // rule apply, which gives top-aligned text and taller padding.
        var descriptionTextBox = new TextBox {
            Name = "DescriptionTextBox",
            Height = 205,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap
        };
        Register(descriptionTextBox);
        body.Children.Add(descriptionTextBox);

        // The foreground is a local value, so it overrides the window-wide TextBlock style that
        // would otherwise apply ForegroundBrush. Its colours are fixed and do not follow theme
        // resources.
        var errorText = new TextBlock {
            Name = "ErrorText",
            Foreground = Brush.Parse("#8A1F1F"),
            TextWrapping = TextWrapping.Wrap
        };
        Register(errorText);

        // Hidden until made visible. It wraps errorText in a pale box with a red border, 10 pixels
        // below the description.
        var errorBorder = new Border {
            Name = "ErrorBorder",
            IsVisible = false,
            Background = Brush.Parse("#FFE6E6"),
            BorderBrush = Brush.Parse("#C23B3B"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 10, 0, 0),
            Child = errorText
        };
        Register(errorBorder);
        body.Children.Add(errorBorder);

        // Footer
        var footerGrid = new Grid {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(12, 0, 12, 12)
        };
        Grid.SetRow(footerGrid, 2);
        rootGrid.Children.Add(footerGrid);

        // The logout class colours it red through the styles in AddWindowStyles.
        var deleteButton = new Button {
            Name = "DeleteButton",
            Classes = { "logout" },
            Width = 90,
            Height = 32,
            Content = "Удалить"
        };
        Register(deleteButton);
        Grid.SetColumn(deleteButton, 0);
        deleteButton.Click += DeleteButton_Click;
        footerGrid.Children.Add(deleteButton);

        var actionsPanel = new StackPanel {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        Grid.SetColumn(actionsPanel, 2);
        footerGrid.Children.Add(actionsPanel);

        var cancelButton = new Button {
            Content = "Отмена",
            Classes = { "secondary" },
            Width = 100,
            Height = 32
        };
        cancelButton.Click += CancelButton_Click;
        actionsPanel.Children.Add(cancelButton);

        var saveButton = new Button {
            Content = "Сохранить",
            Width = 110,
            Height = 32
        };
        saveButton.Click += SaveButton_Click;
        actionsPanel.Children.Add(saveButton);

        // Attaches the scope to the window so lookups by name resolve against it, then completes
        // it. Any Register after Complete would throw, so both calls must stay last.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Each rule is added to this window's Styles, so it applies only inside this window. Where two
    /// matching rules set the same property at equal priority, the one added later wins. That is
    /// why specific rules such as compact-input come after their base type rules.
    /// </summary>
    private void AddWindowStyles() {
        // Walks up to the nearest Button ancestor and reads its Foreground. As the Fill of
        // close-path shapes, it makes the icon follow the button's hover colours.
        var buttonForeground = new Binding("Foreground") {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
        };
        // Uses the same ancestor lookup as a separate Binding instance, used only for the Fill of
        // chip-close-path shapes.
        var chipButtonForeground = new Binding("Foreground") {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
        };

        // Gives every TextBlock the theme foreground and vertical centring. A Foreground set
        // locally, as BindResource and errorText do, takes precedence over this setter.
        Styles.Add(new Style(x => x.OfType<TextBlock>()) {
            Setters = {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("ForegroundBrush")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });
        // Values are double literals to match the double-typed FontSize and size properties; the
        // same holds for the other numeric setters below.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("section-title")) {
            Setters = {
                new Setter(TextBlock.FontSizeProperty, 14d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 8))
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("field-label")) {
            Setters = {
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 8, 0))
            }
        });
        // Added after the base TextBlock rule, so for hint text its foreground replaces
        // ForegroundBrush.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("hint")) {
            Setters = {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AppPositiveBrush")),
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)
            }
        });
        // Holds the shared look of every TextBox in the window. Later rules for multi-line and
        // compact boxes override its padding, height and content alignment.
        Styles.Add(new Style(x => x.OfType<TextBox>()) {
            Setters = {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("InputBackgroundBrush")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ForegroundBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("InputBorderBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Layoutable.MinHeightProperty, 26d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 2, 8, 2)),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });
        // Matches only boxes whose AcceptsReturn is true, such as the description box. The padding
        // becomes 8,6 and content aligns to the top, so the first line starts at the top edge.
        Styles.Add(new Style(x => x.OfType<TextBox>().PropertyEquals(TextBox.AcceptsReturnProperty, true)) {
            Setters = {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 6, 8, 6)),
                new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Top)
            }
        });
        // Pins height and minimum height to 26, so single-line inputs stay compact whatever the
        // font or padding.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("compact-input")) {
            Setters = {
                new Setter(Layoutable.HeightProperty, 26d),
                new Setter(Layoutable.MinHeightProperty, 26d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 2, 8, 2)),
                new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });
        Styles.Add(new Style(x => x.OfType<ComboBox>()) {
            Setters = {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("InputBackgroundBrush")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ForegroundBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("InputBorderBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Layoutable.MinHeightProperty, 28d),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium)
            }
        });
        // Pins compact combos to 28 high, the same as compact buttons, so items in the same row
        // line up.
        Styles.Add(new Style(x => x.OfType<ComboBox>().Class("compact-combo")) {
            Setters = {
                new Setter(Layoutable.HeightProperty, 28d),
                new Setter(Layoutable.MinHeightProperty, 28d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 0, 8, 0))
            }
        });
        // Applies while the pointer is over the combo. Template() reaches into the ComboBox's
        // control template for a Border named Background; if the active theme's template has no
        // such part, this rule matches nothing.
        Styles.Add(new Style(x => x.OfType<ComboBox>().Class(":pointerover").Template().OfType<Border>().Name("Background")) {
            Setters = {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ButtonHoverBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("ButtonBorderBrush"))
            }
        });
        Styles.Add(new Style(x => x.OfType<ComboBox>().Class(":pressed").Template().OfType<Border>().Name("Background")) {
            Setters = {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ButtonPressedBrush"))
            }
        });
        // Makes compact buttons 28 high, matching compact combos and standing slightly taller than
        // the 26-pixel compact inputs.
        Styles.Add(new Style(x => x.OfType<Button>().Class("compact-button")) {
            Setters = {
                new Setter(Layoutable.HeightProperty, 28d),
                new Setter(Layoutable.MinHeightProperty, 28d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 0, 10, 0))
            }
        });
        // Selects by the control name CloseButton, not by class. The 28-pixel height equals the
        // header row, and zero padding leaves the 13-pixel icon centred.
        Styles.Add(new Style(x => x.OfType<Button>().Name("CloseButton")) {
            Setters = {
                new Setter(Layoutable.WidthProperty, 36d),
                new Setter(Layoutable.HeightProperty, 28d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AppCloseButtonForegroundBrush")),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });
        // The hover background is red and the foreground white; through the Fill binding, the
        // white also recolours the close icon.
        Styles.Add(new Style(x => x.OfType<Button>().Name("CloseButton").Class(":pointerover")) {
            Setters = {
                new Setter(TemplatedControl.BackgroundProperty, Brush.Parse("#EF4444")),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White)
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("logout")) {
            Setters = {
                new Setter(TemplatedControl.BackgroundProperty, Brush.Parse("#EF4444")),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
                new Setter(TemplatedControl.BorderBrushProperty, Brush.Parse("#DC2626"))
            }
        });
        // Darkens both brushes of logout buttons on hover; the white foreground comes from the
        // base logout rule.
        Styles.Add(new Style(x => x.OfType<Button>().Class("logout").Class(":pointerover")) {
            Setters = {
                new Setter(TemplatedControl.BackgroundProperty, Brush.Parse("#DC2626")),
                new Setter(TemplatedControl.BorderBrushProperty, Brush.Parse("#B91C1C"))
            }
        });
        // Stretching the toggle and its content across the full width makes the whole header row,
        // not only the title, clickable.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("foreign-toggle")) {
            Setters = {
                new Setter(Layoutable.HeightProperty, 30d),
                new Setter(Layoutable.MinHeightProperty, 30d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4))
            }
        });
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("foreign-toggle").Class(":pointerover")) {
            Setters = {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("ButtonHoverBrush"))
            }
        });
        // A corner radius of 9 is half of the 18-pixel size, so chip-remove buttons are drawn as
        // circles.
        Styles.Add(new Style(x => x.OfType<Button>().Class("chip-remove")) {
            Setters = {
                new Setter(Layoutable.WidthProperty, 18d),
                new Setter(Layoutable.HeightProperty, 18d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(9)),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("MutedBrush"))
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("chip-remove").Class(":pointerover")) {
            Setters = {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("ButtonHoverBrush")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ForegroundBrush"))
            }
        });
        // Draws a 1-pixel rule in the BorderBrush colour with 12 pixels of space above and below.
        Styles.Add(new Style(x => x.OfType<Border>().Class("separator")) {
            Setters = {
                new Setter(Layoutable.HeightProperty, 1d),
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("BorderBrush")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 12, 0, 12))
            }
        });
        // Spaces chips with 6-pixel right and bottom margins so they stay apart when laid out side
        // by side or wrapped.
        Styles.Add(new Style(x => x.OfType<Border>().Class("language-chip")) {
            Setters = {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AppCardBackgroundBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Decorator.PaddingProperty, new Thickness(8, 3, 8, 3)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 6, 6))
            }
        });
        // Uniform stretch scales the geometry into 13×13 without distorting its proportions.
        Styles.Add(new Style(x => x.OfType<ShapePath>().Class("close-path")) {
            Setters = {
                new Setter(Layoutable.WidthProperty, 13d),
                new Setter(Layoutable.HeightProperty, 13d),
                new Setter(ShapePath.StretchProperty, Stretch.Uniform),
                new Setter(ShapePath.FillProperty, buttonForeground)
            }
        });
        // Scales the chevron into 12×8 with an 8-pixel gap after the title.
        Styles.Add(new Style(x => x.OfType<ShapePath>().Class("chevron-path")) {
            Setters = {
                new Setter(Layoutable.WidthProperty, 12d),
                new Setter(Layoutable.HeightProperty, 8d),
                new Setter(ShapePath.StretchProperty, Stretch.Uniform),
                new Setter(ShapePath.FillProperty, new DynamicResourceExtension("ForegroundBrush")),
                new Setter(Layoutable.MarginProperty, new Thickness(8, 1, 0, 0))
            }
        });
        Styles.Add(new Style(x => x.OfType<ShapePath>().Class("alert-path")) {
            Setters = {
                new Setter(Layoutable.WidthProperty, 16d),
                new Setter(Layoutable.HeightProperty, 16d),
                new Setter(ShapePath.StretchProperty, Stretch.Uniform),
                new Setter(ShapePath.FillProperty, new DynamicResourceExtension("AppPositiveBrush")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 5, 0))
            }
        });
        // Its Fill follows the enclosing Button's Foreground, so the hover colours of chip-remove
        // buttons also recolour this icon.
        Styles.Add(new Style(x => x.OfType<ShapePath>().Class("chip-close-path")) {
            Setters = {
                new Setter(Layoutable.WidthProperty, 11d),
                new Setter(Layoutable.HeightProperty, 11d),
                new Setter(ShapePath.StretchProperty, Stretch.Uniform),
                new Setter(ShapePath.FillProperty, chipButtonForeground)
            }
        });
    }

    /// <summary>
    /// Binds through DynamicResourceExtension, so the key is looked up from the target's position
    /// in the tree and the property updates when that resource changes. The binding is a local
    /// value and takes precedence over style setters for the same property.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key) {
        target.Bind(property, new DynamicResourceExtension(key));
    }
}
