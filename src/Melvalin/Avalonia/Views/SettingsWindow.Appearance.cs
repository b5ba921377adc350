/*
 * Builds the appearance section of the settings window and keeps its colour controls in step with
 * the config while the window is open. The panel covers the theme and code-block theme, the font
 * family, sliders, the text rendering mode, two interface colour rows, per-message chat colour
 * rows and the helper-button block. Each interface colour row ties a hue slider, a swatch and a
 * hex text box together through ApplyInterfaceColor, which writes the colour to _config and
 * previews it at once. The two flags _updatingInterfaceColorSliders and
 * _updatingAppearanceColorTextBoxes make change handlers return while code itself rewrites the
 * controls. A theme change rewrites the default chat colours in config, then refreshes every text
 * box and slider registered in the two dictionaries while the panel was built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Input;
using global::Avalonia.Interactivity;
using global::Avalonia.Layout;
using global::Avalonia.Media;
using global::Avalonia.Threading;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow : ProtectedWindow
{
    private Control BuildAppearancePanel()
    {
        StackPanel section = Section("Настройки внешнего вида");
        StackPanel content = Vertical(0);
        // The theme is normalized and written back before any control reads it, so the combo,
        // palette and rendering default below all work from the same value.
        string theme = NormalizeAppearanceTheme(_config.GetString("Theme", "Dark"));
        ApplicationThemePalette palette = ApplicationThemeService.GetPalette(theme);
        _config.SetString("Theme", theme);

        // The theme is previewed at once with its default colours; Cancel and Close put back the
        // saved theme.
        ComboBox themeCombo = BoundCombo("Theme", new[] { new Option("Light", "Светлая"), new Option("Dark", "Тёмная") }, theme, 200);
        // Every selection change rewrites the theme's default colours in config and refreshes the
        // colour inputs; see ApplySelectedAppearanceThemeDefaults.
        themeCombo.SelectionChanged += (_, _) => ApplySelectedAppearanceThemeDefaults(themeCombo);
        content.Children.Add(LabeledControl("Тема:", themeCombo, HotkeyGestureTextBoxWidth, false));

        // The code-block theme is stored as the integer of the chosen option, with 0 as the
        // default.
        AddIntCombo(content, "CodeColorTheme", "Тема блоков кода:", new[]
        {
            new IntOption(0, "A11yDark"),
            new IntOption(1, "A11yLight"),
            new IntOption(2, "Agate"),
            new IntOption(3, "Androidstudio"),
            new IntOption(4, "AtomOneDark"),
            new IntOption(5, "Github"),
            new IntOption(6, "Monokai"),
            new IntOption(7, "Vs"),
            new IntOption(8, "Vs2015")
        }, 0, HotkeyGestureTextBoxWidth, 200);

        InterfaceModeSettings.EnsureMini(_config);

        ComboBox fontFamilyCombo = BoundCombo("FontFamily", GetFontFamilyOptions(), DefaultFontFamilyName, 260);
        // Font changes are saved and announced as soon as they are picked, not when the window is
        // confirmed.
        fontFamilyCombo.SelectionChanged += (_, _) => ApplySelectedFontFamily(fontFamilyCombo);
        content.Children.Add(LabeledControl("Шрифт:", fontFamilyCombo, HotkeyGestureTextBoxWidth, false));

        StackPanel sliders = Vertical(2);
        StackPanel opacityPanel = Vertical(0);
        // Going by the font-size call below, the numeric arguments are default, minimum, maximum
        // and step, so opacity runs from 0.2 to 1 in steps of 0.05 with 1 as default.
        AddSlider(opacityPanel, "WindowOpacity", "Прозрачность окна:", 1, 0.2, 1, 0.05, true, false, true, HotkeyGestureTextBoxWidth, 210, 44, -8, -14, true);
        StackPanel fontSizePanel = Vertical(0);
        // The font-size upper bound comes from the config key MaxFontSize, default 26, and is read
        // only once, when the panel is built.
        AddSlider(fontSizePanel, "FontSize", "Размер шрифта чата:", MainVisualSettingsStore.DefaultFontSize, MainVisualSettingsStore.MinFontSize, _config.GetInt("MaxFontSize", 26), 1, false, true, true, HotkeyGestureTextBoxWidth, 210, 44, 8, 0, true);
        sliders.Children.Add(opacityPanel);
        sliders.Children.Add(fontSizePanel);
        content.Children.Add(sliders);

        Option[] renderingModes =
        {
            new Option("Alias", "Alias"),
            new Option("Antialias", "Antialias"),
            new Option("SubpixelAntialias", "SubpixelAntialias")
        };
        // The rendering-mode default depends on the theme at build time; switching theme later
        // does not change this default.
        ComboBox renderingCombo = BoundCombo("TextRenderingMode", renderingModes, ApplicationThemeService.GetDefaultTextRenderingMode(theme), 200);
        content.Children.Add(LabeledControl("Режим рендера текста:", renderingCombo, HotkeyGestureTextBoxWidth, false));

        // Two equal columns; popupHints keeps the default column 0 and the transparency checkbox
        // is moved to column 1.
        Grid checkGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            Margin = new Thickness(0, 0, 0, 5)
        };
        CheckBox popupHints = CheckRow("ShowPopupHints", Tr("show_popup_hints"), true, 0, true);
        CheckBox transparencySlider = CheckRow("ShowTransparencySlider", "Показывать слайдер прозрачности", true, 0, true);
        Grid.SetColumn(transparencySlider, 1);
        checkGrid.Children.Add(popupHints);
        checkGrid.Children.Add(transparencySlider);
        content.Children.Add(checkGrid);

        content.Children.Add(SectionTitle("Цвета интерфейса", 14));
        // Each interface colour starts from the configured value, with the current theme's palette
        // used when none is set.
        content.Children.Add(BuildInterfaceColorSlider("Выбор цвета рамки", "InterfaceBorderColor", ApplicationThemeService.GetConfiguredBorderColor(_config, palette)));
        content.Children.Add(BuildInterfaceColorSlider("Выбор цвета иконок", "MainWindowIconColor", ApplicationThemeService.GetConfiguredMainIconColor(_config, palette)));

        content.Children.Add(ColorHeader());
        AddColor(content, "VoiceMessageBackgroundColor", "VoiceMessageTextColor", "Голосовые сообщения (динамики)", palette.VoiceMessageBackground, palette.VoiceMessageText);
        AddColor(content, "MicrophoneVoiceMessageBackgroundColor", "MicrophoneVoiceMessageTextColor", "Голосовые сообщения (микрофон)", palette.MicrophoneMessageBackground, palette.MicrophoneMessageText);
        AddColor(content, "AiResponseBackgroundColor", "AiResponseTextColor", "Ответы ИИ", palette.AiMessageBackground, palette.AiMessageText);
        AddColor(content, "TranslationMessageBackgroundColor", "TranslationMessageTextColor", "Сообщения перевода", palette.TranslationMessageBackground, palette.TranslationMessageText);
        AddColor(content, "SystemMessageBackgroundColor", "SystemMessageTextColor", "Системные сообщения", palette.SystemMessageBackground, palette.SystemMessageText);
        // Chat background has no text colour, so AddColor leaves its text columns empty.
        AddColor(content, "ChatBackgroundColor", null, Tr("chat_background_color"), palette.ChatBackground, null);
        content.Children.Add(Hint("Диалоги настройки цветов будут видимы на демонстрации экрана", 0));

        section.Children.Add(Frame(new Control[] { content }));

        StackPanel helperButtons = Vertical(0);
        helperButtons.Children.Add(SectionTitle("Блок вспомогательных кнопок", 14));
        AddCombo(helperButtons, "HelperButtonsPlacement", "Размещение:", new[]
        {
            new Option("BottomRightHorizontal", "Справа снизу, горизонтально"),
            new Option("BottomRightVertical", "Справа снизу, вертикально"),
            new Option("Hidden", "Скрыты")
        }, "BottomRightVertical", HotkeyGestureTextBoxWidth, 260, false, false);
        // Helper button opacity defaults to 0.5 and runs from 0.1 to 1 in 0.05 steps.
        AddSlider(helperButtons, "HelperButtonsOpacity", "Прозрачность кнопок:", 0.5, 0.1, 1, 0.05, true, false, false, HotkeyGestureTextBoxWidth, 220, 56, 8, 0, false);
        section.Children.Add(Frame(new Control[] { helperButtons }));

        return section;
    }

    /// <summary>
    /// The default font comes first under its own label. System fonts follow, minus any name equal
    /// to the default (ignoring case) and any bundled font, so the default never appears twice.
    /// When enumeration fails, GetSystemFontNames returns only the default name, which is filtered
    /// out here, leaving a single option.
    /// </summary>
    private static IReadOnlyList<Option> GetFontFamilyOptions()
    {
        List<Option> options = new List<Option>
        {
            new Option(DefaultFontFamilyName, "По умолчанию")
        };

        options.AddRange(GetSystemFontNames()
            .Where(name => !string.Equals(name, DefaultFontFamilyName, StringComparison.OrdinalIgnoreCase))
            .Where(name => !ApplicationFontFamilySettings.IsBundled(name))
            .Select(name => new Option(name, name)));

        return options;
    }

    private static IReadOnlyList<string> GetSystemFontNames()
    {
        try
        {
            // Names are deduplicated ignoring case and then sorted by the current culture, so
            // "Arial" and "arial" give one entry.
            List<string> names = FontManager.Current.SystemFonts
                .Select(fontFamily => fontFamily.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // An empty list is treated like a failure and falls through to the one-name result
            // below.
            if (names.Count > 0)
            {
                return names;
            }
        }
        catch (Exception ex)
        {
            LogHelper.Log("[Settings] Failed to enumerate system fonts: " + ex.Message, ex);
        }

        return new[] { DefaultFontFamilyName };
    }

    private void ApplySelectedFontFamily(ComboBox fontFamilyCombo)
    {
        // A missing or non-Option selection saves the default font family.
        string fontFamily = (fontFamilyCombo.SelectedItem as Option)?.Value ?? DefaultFontFamilyName;
        MainVisualSettingsStore.SaveFontFamily(fontFamily);
        // This flag records that visual settings were saved from this window, separately from the
        // config.
        MainVisualSettingsSaved = true;
        MainFontFamilyChanged?.Invoke(fontFamily);
    }

    /// <summary>
    /// Builds one interface colour row across columns of 235, 210, 38 and 72 pixels (555 in all):
    /// caption, hue slider, swatch and hex text box. Both input handlers go through
    /// ApplyInterfaceColor. A slider move passes updateSlider false because the slider already
    /// shows the colour, while typed text passes true so the slider follows the text.
    /// </summary>
    private Control BuildInterfaceColorSlider(
        string label,
        string configKey,
        string currentColor)
    {
        Grid row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("235,210,38,72"),
            Margin = new Thickness(0, 0, 0, 8),
            VerticalAlignment = VerticalAlignment.Center
        };

        TextBlock caption = Label(label, 0);
        caption.Margin = new Thickness(0, 0, 10, 0);
        row.Children.Add(caption);

        HueColorSlider slider = new HueColorSlider
        {
            Width = 200,
            Height = 24,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        slider.SetColor(ParseColor(currentColor));
        Grid.SetColumn(slider, 1);
        row.Children.Add(slider);

        Border swatch = new Border
        {
            Width = 28,
            Height = 22,
            Background = ApplicationThemeService.CreateBrush(currentColor, "#000000"),
            BorderBrush = ApplicationThemeService.CreateBrush("#80FFFFFF", "#000000"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Grid.SetColumn(swatch, 2);
        row.Children.Add(swatch);

        TextBox valueText = new TextBox
        {
            Width = 68,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(4, 2)
        };
        UiSafe.Do<string>(valueText, () => valueText.Text = currentColor);
        Grid.SetColumn(valueText, 3);
        row.Children.Add(valueText);

        slider.HueChanged += (_, _) =>
        {
            // The flag is set while code rewrites this row, so the slider's own events do not
            // write back to config.
            if (_updatingInterfaceColorSliders)
            {
                return;
            }

            // The slider's colour is written as opaque hex, so alpha is never stored for these
            // keys.
            string selectedColor = ApplicationThemeService.ToOpaqueHex(slider.SelectedColor);
            ApplyInterfaceColor(configKey, selectedColor, slider, swatch, valueText, false);
        };

        valueText.TextChanged += (_, _) =>
        {
            if (_updatingInterfaceColorSliders)
            {
                return;
            }

            // Invalid text only marks the box with the error border; config, slider and swatch
            // keep the last valid colour until the text parses.
            if (!ApplicationThemeService.TryNormalizeOpaqueHex(valueText.Text, out string normalized))
            {
                UiSafe.Do<IBrush>(valueText, () => valueText.BorderBrush = ApplicationThemeService.CreateBrush("#C23B3B", "#000000"));
                return;
            }

            ApplyInterfaceColor(configKey, normalized, slider, swatch, valueText, true);
        };

        // Rows are registered by config key so UpdateInterfaceColorSlider can find them after a
        // theme change; building a row again replaces the entry.
        _interfaceColorControls[configKey] = new InterfaceColorControls(slider, swatch, valueText);
        return row;
    }

    private void ApplyInterfaceColor(
        string configKey,
        string selectedColor,
        HueColorSlider slider,
        Border swatch,
        TextBox valueText,
        bool updateSlider)
    {
        // Setting valueText.Text raises TextChanged, and SetColor may raise HueChanged; the flag
        // makes both handlers return instead of re-entering this method. The finally block clears
        // it even if an update throws.
        _updatingInterfaceColorSliders = true;
        try
        {
            if (updateSlider)
            {
                slider.SetColor(ParseColor(selectedColor));
            }

            _config.SetString(configKey, selectedColor);
            UiSafe.Do<IBrush>(swatch, () => swatch.Background = ApplicationThemeService.CreateBrush(selectedColor, "#000000"));
            UiSafe.Do(valueText, () =>
            {
                valueText.Text = selectedColor;
                // The configured border brush also clears any error border left by invalid input.
                valueText.BorderBrush = ApplicationThemeService.CreateConfiguredBorderBrush();
            });
        }
        finally
        {
            _updatingInterfaceColorSliders = false;
        }

        // The preview runs after the flag is cleared, so later user edits are handled normally.
        PreviewInterfaceColors();
    }

    private void PreviewInterfaceColors()
    {
        ApplicationThemeService.ApplyInterfaceColorsFromConfig(_config);
        NotifyMainChromeColorsChanged(_config);
    }

    private void NotifyMainChromeColorsChanged(JsonConfigStore config)
    {
        // The palette of the configured theme supplies the fallback for both chrome colours raised
        // in the event.
        ApplicationThemePalette palette = ApplicationThemeService.GetPalette(ApplicationThemeService.GetConfiguredTheme(config));
        MainChromeColorsChanged?.Invoke(
            ApplicationThemeService.GetConfiguredBorderColor(config, palette),
            ApplicationThemeService.GetConfiguredMainIconColor(config, palette));
    }

    private static Color ParseColor(string color)
    {
        // The colour is read from a brush built with a #000000 fallback; the cast expects
        // CreateBrush to return a SolidColorBrush.
        return ((SolidColorBrush)ApplicationThemeService.CreateBrush(color, "#000000")).Color;
    }

    /// <summary>
    /// Builds one chat colour row across columns of 235, 82, 44, 82, 44 and 44 pixels: caption,
    /// background box and swatch, optional text box and swatch, and a checkbox in column 5. The
    /// text pair is added only when both textKey and textDefault are given.
    /// </summary>
    private void AddColor(Panel parent, string backgroundKey, string? textKey, string label, string backgroundDefault, string? textDefault)
    {
        Grid row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("235,82,44,82,44,44"),
            Margin = new Thickness(0, 0, 0, 5),
            VerticalAlignment = VerticalAlignment.Center
        };

        TextBlock caption = Label(label, 0);
        caption.Margin = new Thickness(0, 0, 10, 0);
        row.Children.Add(caption);

        (TextBox TextBox, Border Swatch) backgroundText = ColorBox(backgroundKey, backgroundDefault);
        Grid.SetColumn(backgroundText.TextBox, 1);
        Grid.SetColumn(backgroundText.Swatch, 2);
        row.Children.Add(backgroundText.TextBox);
        row.Children.Add(backgroundText.Swatch);

        if (textKey != null && textDefault != null)
        {
            (TextBox TextBox, Border Swatch) foregroundText = ColorBox(textKey, textDefault);
            Grid.SetColumn(foregroundText.TextBox, 3);
            Grid.SetColumn(foregroundText.Swatch, 4);
            row.Children.Add(foregroundText.TextBox);
            row.Children.Add(foregroundText.Swatch);
        }

        CheckBox noBackgroundCheckBox = new CheckBox
        {
            IsChecked = !ChatBackgroundSettings.IsEnabled(_config, backgroundKey),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(noBackgroundCheckBox, 5);
        row.Children.Add(noBackgroundCheckBox);

        // The initial enabled state is set before the checkbox handler is attached, so setting it
        // up does not count as a user change.
        UpdateBackgroundColorEnabledState(backgroundKey, backgroundText, noBackgroundCheckBox);
        Register(AttachBackgroundCheckbox(backgroundKey, noBackgroundCheckBox, backgroundText));

        parent.Children.Add(row);
    }

    private (TextBox TextBox, Border Swatch) ColorBox(string key, string defaultValue)
    {
        TextBox textBox = new TextBox
        {
            Text = _config.GetString(key, defaultValue),
            Width = 78,
            Margin = new Thickness(0, 0, 4, 0)
        };
        // Registering the box by key lets UpdateAppearanceColorInputsFromConfig rewrite it after a
        // theme switch; a repeated key replaces the earlier box.
        _appearanceColorTextBoxes[key] = textBox;

        Border swatch = new Border
        {
            Width = 38,
            Height = 25,
            BorderBrush = Brushes.DimGray,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 6, 0),
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        UpdateAppearanceColorSwatch(key, textBox, swatch);
        Register(AttachColorSwatch(key, swatch, textBox));

        return (textBox, swatch);
    }

    private void ApplySelectedAppearanceThemeDefaults(ComboBox themeCombo)
    {
        // A theme change that arrives while the colour text boxes are being refreshed is ignored.
        if (_updatingAppearanceColorTextBoxes)
        {
            return;
        }

        // Without an Option selection, the theme stored in config is used, with "Light" as the
        // fallback.
        string theme = NormalizeAppearanceTheme((themeCombo.SelectedItem as Option)?.Value ?? _config.GetString("Theme", "Light"));
        // The order matters: config gets the new theme and its default chat colours first, then
        // the text boxes and sliders are read back from config, and only then is the main window
        // told about the chrome colours.
        ApplicationThemeService.ApplyThemeAndDefaultChatColors(_config, theme);
        UpdateAppearanceColorInputsFromConfig();
        UpdateInterfaceColorSlidersFromConfig();
        NotifyMainChromeColorsChanged(_config);
    }

    private void UpdateInterfaceColorSlidersFromConfig()
    {
        // One flag covers both slider updates, so neither row's handlers write back while the
        // other is refreshed.
        _updatingInterfaceColorSliders = true;
        try
        {
            ApplicationThemePalette palette = ApplicationThemeService.GetPalette(ApplicationThemeService.GetConfiguredTheme(_config));
            UpdateInterfaceColorSlider("InterfaceBorderColor", ApplicationThemeService.GetConfiguredBorderColor(_config, palette));
            UpdateInterfaceColorSlider("MainWindowIconColor", ApplicationThemeService.GetConfiguredMainIconColor(_config, palette));
        }
        finally
        {
            _updatingInterfaceColorSliders = false;
        }
    }

    private void UpdateInterfaceColorSlider(string configKey, string color)
    {
        // A key with no registered row is skipped, so calling this before the panel is built does
        // nothing.
        if (!_interfaceColorControls.TryGetValue(configKey, out InterfaceColorControls? controls))
        {
            return;
        }

        controls.Slider.SetColor(ParseColor(color));
        UiSafe.Do<IBrush>(controls.Swatch, () => controls.Swatch.Background = ApplicationThemeService.CreateBrush(color, "#000000"));
        UiSafe.Do(controls.ValueText, () =>
        {
            controls.ValueText.Text = color;
            controls.ValueText.BorderBrush = ApplicationThemeService.CreateConfiguredBorderBrush();
        });
    }

    private void UpdateAppearanceColorInputsFromConfig()
    {
        _updatingAppearanceColorTextBoxes = true;
        try
        {
            // Only keys in the theme's default colour list are refreshed; each box shows the
            // config value, or the theme default when the key is unset.
            foreach ((string key, string defaultValue) in GetDefaultAppearanceColors(_config.GetString("Theme", "Light")))
            {
                if (_appearanceColorTextBoxes.TryGetValue(key, out TextBox? textBox))
                {
                    UiSafe.Do<string>(textBox, () => textBox.Text = _config.GetString(key, defaultValue));
                }
            }
        }
        finally
        {
            _updatingAppearanceColorTextBoxes = false;
        }
    }

    private static string NormalizeAppearanceTheme(string? theme)
    {
        return ApplicationThemeService.NormalizeTheme(theme);
    }

    private static IReadOnlyList<(string Key, string DefaultValue)> GetDefaultAppearanceColors(string? theme)
    {
        return ApplicationThemeService.GetDefaultChatColorValues(theme);
    }

    /// <summary>
    /// Null, whitespace or unparseable text gives the fallback brush; a parsed colour gets a brush
    /// with opacity 1.
    /// </summary>
    private static IBrush TryBrush(string? text, IBrush fallback)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                return new SolidColorBrush(Color.Parse(text), 1);
            }
        }
        catch
        {
            return fallback;
        }

        return fallback;
    }
}
