/*
 * Builds parts of the settings window: the message content shown after a macOS stealth app bundle
 * is created, small label and text helpers, the icon file filter, and the speech-recognition (STT)
 * model section. BuildSttModelPanel creates the combo boxes, text boxes and panels and stores them
 * in shared _stt* fields. UpdateSttModelVisibility, the registered save action and
 * IsSelectedSttModelMultiStream later read those fields. Each of them null-checks the fields or
 * falls back to the stored configuration, so they still run before the panel exists. Values are
 * normalized when loaded and clamped again when saved, because typed text can fall outside the
 * allowed range.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Melvalin.Avalonia.Services;
using ChatWindow.Localization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Path = Avalonia.Controls.Shapes.Path;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow : ProtectedWindow
{
    /// <summary>
    /// Stacks four children vertically: the app label, the app name, the path label, and a framed
    /// row with the selectable bundle path and a copy button. Both brushes come from the palette of
    /// the "Theme" setting (default "Light"), with "#000000" as the fallback colour.
    /// </summary>
    private Control BuildStealthCreatedMessageContent(MacStealthAppBundleResult result)
    {
        var appLabel = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
        UiSafe.Do(appLabel, () => appLabel.Text = Tr("stealth_created_app_label"));

        var appNameText = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };
        UiSafe.Do(appNameText, () => appNameText.Text = result.AppName);

        var pathLabel = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
        UiSafe.Do(pathLabel, () => pathLabel.Text = Tr("stealth_created_path_label"));

        // The palette is read once here and shared by the path text and the copy icon, so both
        // follow the same theme foreground.
        var palette = ApplicationThemeService.GetPalette(_config.GetString("Theme", "Light"));

        var pathText = new SelectableTextBlock
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            Foreground = ApplicationThemeService.CreateBrush(palette.Foreground, "#000000"),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        UiSafe.Do(pathText, () => pathText.Text = result.BundlePath);

        var copyButton = new Button
        {
            Width = 28,
            Height = 28,
            MinWidth = 28,
            Padding = new Thickness(0),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Content = new Path
            {
                Data = Geometry.Parse(StealthCopyPathData),
                Width = 13,
                Height = 13,
                Stretch = Stretch.Uniform,
                Fill = ApplicationThemeService.CreateBrush(palette.Foreground, "#000000")
            }
        };
        copyButton.Classes.Add("iconButton");
        // The handler captures result.BundlePath, so the button always copies the path this
        // message displays, not whatever the window holds later.
        copyButton.Click += async (_, _) => await CopyStealthBundlePathAsync(result.BundlePath);

        // The "*,Auto" columns give the path all the width the 28-pixel button leaves over, so a
        // long path wraps and does not push the button out of view.
        var pathRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        Grid.SetColumn(pathText, 0);
        Grid.SetColumn(copyButton, 1);
        pathRow.Children.Add(pathText);
        pathRow.Children.Add(copyButton);

        var pathFrame = new Border
        {
            Padding = new Thickness(10, 8),
            Child = pathRow
        };
        pathFrame.Classes.Add("settings-frame");
        pathFrame.Classes.Add("compact");

        var panel = new StackPanel { Orientation = Orientation.Vertical };
        panel.Children.Add(appLabel);
        panel.Children.Add(appNameText);
        panel.Children.Add(pathLabel);
        panel.Children.Add(pathFrame);
        return panel;
    }

    /// <summary>
    /// If the window has no top level or that top level has no clipboard, the method returns
    /// quietly and copies nothing.
    /// </summary>
    private async Task CopyStealthBundlePathAsync(string bundlePath)
    {
        var clipboard = GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            return;
        }

        await clipboard.SetTextAsync(bundlePath);
    }

    /// <summary>
    /// The fixed 170-pixel label width lines up the controls of rows stacked one above another;
    /// longer labels wrap instead of widening.
    /// </summary>
    private Control StealthLabeledRow(string labelKey, Control control)
    {
        var label = new TextBlock
        {
            Width = 170,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        UiSafe.Do(label, () => label.Text = Tr(labelKey));

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10), VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(label);
        row.Children.Add(control);
        return row;
    }

    /// <summary>
    /// The foreground is set only when one is passed, so otherwise the text block keeps its default
    /// brush.
    /// </summary>
    private TextBlock StealthTextBlock(string key, double fontSize, FontWeight fontWeight, Thickness margin, IBrush? foreground = null)
    {
        var textBlock = new TextBlock
        {
            FontSize = fontSize,
            FontWeight = fontWeight,
            Margin = margin,
            TextWrapping = TextWrapping.Wrap
        };
        if (foreground is not null)
        {
            textBlock.Foreground = foreground;
        }

        UiSafe.Do(textBlock, () => textBlock.Text = Tr(key));
        return textBlock;
    }

    /// <summary>
    /// Returns a single picker entry that groups all nine image patterns under one translated name.
    /// </summary>
    private IReadOnlyList<FilePickerFileType> BuildStealthIconFileTypes()
    {
        return
        [
            new FilePickerFileType(Tr("stealth_icon_file_type"))
            {
                Patterns = ["*.icns", "*.png", "*.jpg", "*.jpeg", "*.tif", "*.tiff", "*.gif", "*.bmp", "*.heic"]
            }
        ];
    }

    /// <summary>
    /// Builds the STT section. Model and mode choices come from the configuration, the timing boxes
    /// show normalized values, and a save action writes everything back clamped. Visibility is
    /// synced once at the end, after every field has been assigned.
    /// </summary>
    private Control BuildSttModelPanel()
    {
        var panel = Section("Модель распознавания голоса");
        // This call runs before the configuration is read for SelectedItem. It can rewrite a
        // stored "RU" to "MULTI_LANG_STREAM", so the combo then opens on a value it actually
        // offers.
        var modelOptions = GetSttModelOptions();
        _sttModelCombo = new ComboBox
        {
            ItemsSource = modelOptions,
            SelectedItem = SelectExistingOption(modelOptions, _config.GetString("SttModel", "MULTI_LANG_STREAM"), "MULTI_LANG_STREAM"),
            Width = 200,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Changing the model refreshes this section's panels and also the speaker priority
        // setting, which depends on the model.
        _sttModelCombo.SelectionChanged += (_, _) =>
        {
            UpdateSttModelVisibility();
            UpdateSpeakerPriorityVisibility(); // обновить видимость "Приоритет говорящих"
        };
        panel.Children.Add(LabeledControl("Модель:", _sttModelCombo, HotkeyGestureTextBoxWidth));

        _sttModelDescriptionText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        };
        panel.Children.Add(_sttModelDescriptionText);

        // Holds the mode combo, the period and silence panels and the mode hint. The whole group
        // is shown only while "MULTI_LANG" is selected.
        _sttOptionsPanel = Vertical();

        var modeOptions = SttModeOptions();
        _sttModeCombo = new ComboBox
        {
            ItemsSource = modeOptions,
            SelectedItem = SelectExistingOption(modeOptions, _config.GetString("MULTILANG_MODEL_MODE", "BY_PERIOD"), "BY_PERIOD"),
            Width = 200,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        _sttModeCombo.SelectionChanged += (_, _) => UpdateSttModelVisibility();
        _sttOptionsPanel.Children.Add(LabeledControl("Режим:", _sttModeCombo, HotkeyGestureTextBoxWidth));

        // A stored value outside 10–30 is shown as 12. For example, 45 is displayed as 12, while
        // 20 stays 20.
        _sttPeriodTextBox = new TextBox
        {
            Text = NormalizeSttPeriod(_config.GetInt("MULTILANG_MODEL_PERIOD_SEC", 12)).ToString(CultureInfo.InvariantCulture),
            Width = 100,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        _sttPeriodTextBox.TextInput += DigitsOnlyTextInput;
        _sttPeriodPanel = new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 10),
            Children =
            {
                LabeledControl("Период (сек.):", _sttPeriodTextBox, HotkeyGestureTextBoxWidth),
                Hint("Допустимое значение: от 10 до 30 секунд", HotkeyGestureTextBoxWidth)
            }
        };
        _sttOptionsPanel.Children.Add(_sttPeriodPanel);

        // A stored 0 or a negative value is shown as 600, and 300 is raised to 500. 800 stays 800.
        _sttSilenceTextBox = new TextBox
        {
            Text = NormalizeSttSilence(_config.GetInt("MULTILANG_MODEL_SILENCE_MSEC", 600)).ToString(CultureInfo.InvariantCulture),
            Width = 100,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        _sttSilenceTextBox.TextInput += DigitsOnlyTextInput;
        // Only the silence box is corrected when it loses focus. The period box is corrected only
        // when the settings are saved.
        _sttSilenceTextBox.LostFocus += (_, _) => ClampSilenceTextBox();
        _sttSilencePanel = new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 10),
            Children =
            {
                LabeledControl("Длительность тишины (мсек):", _sttSilenceTextBox, HotkeyGestureTextBoxWidth),
                Hint("Длительность тишины для окончания записи (минимум 500 мсек, оптимально 500–1500 мсек)", HotkeyGestureTextBoxWidth)
            }
        };
        _sttOptionsPanel.Children.Add(_sttSilencePanel);

        // "—" is a placeholder; UpdateSttModelVisibility puts in the real hint for the selected
        // mode.
        _sttModeHintText = Hint("—", 0);
        _sttOptionsPanel.Children.Add(_sttModeHintText);

        panel.Children.Add(_sttOptionsPanel);

        // Расширенные настройки (скрыты)
        var expander = new Expander
        {
            Header = "Тонкая настройка",
            IsVisible = false,
            Margin = new Thickness(0, 10, 0, 0)
        };
        // The hidden expander binds its own configuration keys, "MULTILANG_MODEL_VERSION" with
        // default "WHISPER_TURBO" and "MULTILANG_MODEL_VAD_FILTER" set on by default, through
        // ComboRow and CheckRow.
        expander.Content = Frame(
            ComboRow("MULTILANG_MODEL_VERSION", "Версия:", new[]
            {
                new Option("WHISPER_TURBO", "Турбо"),
                new Option("WHISPER_LARGE", "Максимальная")
            }, "WHISPER_TURBO"),
            Hint(Tr("stt_version_hint")),
            CheckRow("MULTILANG_MODEL_VAD_FILTER", "Фильтр тишины", true, 0, true),
            Hint(Tr("stt_vad_filter_hint"))
        );
        panel.Children.Add(expander);

        // On save the model is always written, but the mode is written only for "MULTI_LANG", so
        // other models keep the stored mode. Text that does not parse falls back to the stored
        // value. The period is then clamped to 10–30: "5" becomes 10 and "45" becomes 30. Silence
        // is raised to at least 500: "200" becomes 500.
        _saveActions.Add(() =>
        {
            var modelValue = (_sttModelCombo?.SelectedItem as Option)?.Value ?? "MULTI_LANG_STREAM";
            _config.SetString("SttModel", modelValue);
            if (string.Equals(modelValue, "MULTI_LANG", StringComparison.OrdinalIgnoreCase))
            {
                _config.SetString("MULTILANG_MODEL_MODE", (_sttModeCombo?.SelectedItem as Option)?.Value ?? "BY_PERIOD");
            }
            var periodSec = ParseInt(_sttPeriodTextBox?.Text, _config.GetInt("MULTILANG_MODEL_PERIOD_SEC", 12));
            _config.SetInt("MULTILANG_MODEL_PERIOD_SEC", Math.Clamp(periodSec, 10, 30));
            var silenceMsec = ParseInt(_sttSilenceTextBox?.Text, _config.GetInt("MULTILANG_MODEL_SILENCE_MSEC", 600));
            _config.SetInt("MULTILANG_MODEL_SILENCE_MSEC", Math.Max(500, silenceMsec));
            return null;
        });

        // Called once here, because the SelectionChanged handlers only fire on later changes.
        UpdateSttModelVisibility();
        WrapContentInFrame(panel, 1);
        return panel;
    }

    /// <summary>
    /// Offers two models. A saved "RU", which is not offered, is migrated in the configuration to
    /// "MULTI_LANG_STREAM" as a side effect of building the list.
    /// </summary>
    private IReadOnlyList<Option> GetSttModelOptions()
    {
        var saved = _config.GetString("SttModel", "MULTI_LANG_STREAM");
        if (string.Equals(saved, "RU", StringComparison.OrdinalIgnoreCase))
        {
            _config.SetString("SttModel", "MULTI_LANG_STREAM");
        }
        return new[]
        {
            new Option("MULTI_LANG_STREAM", Tr("stt_model_multilang_stream")),
            new Option("MULTI_LANG", Tr("stt_model_multilang"))
        };
    }

    private static IReadOnlyList<Option> SttModeOptions()
    {
        return new[]
        {
            new Option("BY_SILENCE", "По тишине"),
            new Option("MANUAL", "Старт/Стоп вручную"),
            new Option("BY_PERIOD", "По периоду")
        };
    }

    /// <summary>
    /// Derives everything from the two combos, defaulting to "MULTI_LANG_STREAM" and "BY_PERIOD".
    /// The period panel shows only for "MULTI_LANG" with "BY_PERIOD", and the silence panel only
    /// for "MULTI_LANG" with "BY_SILENCE". The hint falls back to "—" when the model is not
    /// "MULTI_LANG".
    /// </summary>
    private void UpdateSttModelVisibility()
    {
        UiSafe.Do(this, () =>
        {
            var selectedModel = (_sttModelCombo?.SelectedItem as Option)?.Value ?? "MULTI_LANG_STREAM";
            var selectedMode = (_sttModeCombo?.SelectedItem as Option)?.Value ?? "BY_PERIOD";
            var isMultiLang = string.Equals(selectedModel, "MULTI_LANG", StringComparison.OrdinalIgnoreCase);
            var isByPeriod = string.Equals(selectedMode, "BY_PERIOD", StringComparison.OrdinalIgnoreCase);
            var isBySilence = string.Equals(selectedMode, "BY_SILENCE", StringComparison.OrdinalIgnoreCase);

            if (_sttModelDescriptionText is not null)
            {
                _sttModelDescriptionText.Text = GetSttModelDescription(selectedModel);
            }
            if (_sttOptionsPanel is not null)
            {
                _sttOptionsPanel.IsVisible = isMultiLang;
            }
            if (_sttPeriodPanel is not null)
            {
                _sttPeriodPanel.IsVisible = isMultiLang && isByPeriod;
            }
            if (_sttSilencePanel is not null)
            {
                _sttSilencePanel.IsVisible = isMultiLang && isBySilence;
            }
            if (_sttModeHintText is not null)
            {
                // The switch compares exact upper-case values. The values come from
                // SttModeOptions, so every mode other than "BY_PERIOD" and "BY_SILENCE", such as
                // "MANUAL", gets the manual hint.
                _sttModeHintText.Text = isMultiLang
                    ? selectedMode switch
                    {
                        "BY_PERIOD" => Tr("stt_hint_by_period"),
                        "BY_SILENCE" => Tr("stt_hint_by_silence"),
                        _ => Tr("stt_hint_manual")
                    }
                    : "—";
            }
        });
    }

    /// <summary>
    /// Tries the current value, then the default, then the first option, comparing
    /// case-insensitively. So a stored "by_period" still matches "BY_PERIOD". The list must not be
    /// empty, because of options[0].
    /// </summary>
    private static Option SelectExistingOption(IReadOnlyList<Option> options, string currentValue, string defaultValue)
    {
        return options.FirstOrDefault(x => string.Equals(x.Value, currentValue, StringComparison.OrdinalIgnoreCase))
               ?? options.FirstOrDefault(x => string.Equals(x.Value, defaultValue, StringComparison.OrdinalIgnoreCase))
               ?? options[0];
    }

    private static int NormalizeSttPeriod(int value)
    {
        // Out-of-range values are replaced rather than clamped: 9 and 31 both become 12.
        return value is < 10 or > 30 ? 12 : value;
    }

    private static int NormalizeSttSilence(int value)
    {
        // Zero or negative input becomes 600 first, and the result is then raised to at least 500,
        // so 450 gives 500.
        return Math.Max(500, value > 0 ? value : 600);
    }

    /// <summary>
    /// The Russian-language checks come first, so in Russian every model, including an unknown one,
    /// gets fixed Russian text. Any other language uses translated keys, with unknown models
    /// getting the stream hint.
    /// </summary>
    private static string GetSttModelDescription(string selectedModel)
    {
        return selectedModel switch
        {
            "MULTI_LANG" when string.Equals(TranslationManager.GetCurrentLanguageTag(), "ru", StringComparison.OrdinalIgnoreCase) =>
                "Мультиязычная модель. Распознает как русский, так и иностранные языки. Несколько режимов распознавания: распознает при наступлении паузы, через определенные периоды или вручную.",
            "RU" when string.Equals(TranslationManager.GetCurrentLanguageTag(), "ru", StringComparison.OrdinalIgnoreCase) =>
                "Модель, которая в реальном времени распознает только русский текст. Используйте, если с другими моделями возникли сложности, либо если лучше подходит по качеству.",
            _ when string.Equals(TranslationManager.GetCurrentLanguageTag(), "ru", StringComparison.OrdinalIgnoreCase) =>
                "Мультиязычная модель. Распознает как русский, так и иностранные языки. Распознает в реальном времени.",
            "MULTI_LANG" => Tr("stt_multilang_record_hint"),
            "RU" => Tr("stt_ru_hint"),
            _ => Tr("stt_multilang_stream_hint")
        };
    }

    private static int ParseInt(string? value, int fallback)
    {
        // Parses with the invariant culture. NumberStyles.Integer allows surrounding whitespace
        // and a leading sign, so " -5 " parses to -5 and is left for the callers' clamping. Text
        // that does not parse returns the fallback.
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
    }

    private static void DigitsOnlyTextInput(object? sender, TextInputEventArgs e)
    {
        // Marking the event handled rejects the typed text, so any input that contains a non-digit
        // character is dropped as a whole.
        e.Handled = string.IsNullOrEmpty(e.Text) || e.Text.Any(ch => !char.IsDigit(ch));
    }

    /// <summary>
    /// This runs when the box loses focus. Any parsed value below 500 is replaced with 500 at once, and
    /// the caret is moved to the end. Empty or unparsable text is left as it is.
    /// </summary>
    private void ClampSilenceTextBox()
    {
        if (_sttSilenceTextBox is null || !int.TryParse(_sttSilenceTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            return;
        if (value >= 500)
            return;
        UiSafe.Do(_sttSilenceTextBox, () =>
        {
            _sttSilenceTextBox.Text = "500";
            _sttSilenceTextBox.CaretIndex = _sttSilenceTextBox.Text.Length;
        });
    }

    /// <summary>
    /// Prefers the live combo selection, and uses the stored "SttModel" setting when the combo has
    /// not been built or holds no Option.
    /// </summary>
    private bool IsSelectedSttModelMultiStream()
    {
        var selected = (_sttModelCombo?.SelectedItem as Option)?.Value
                       ?? _config.GetString("SttModel", "MULTI_LANG_STREAM");
        return string.Equals(selected, "MULTI_LANG_STREAM", StringComparison.OrdinalIgnoreCase);
    }
}
