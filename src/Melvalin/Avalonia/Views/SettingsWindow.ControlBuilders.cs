/*
 * Builds the settings window's editing controls (checkboxes, combo boxes, text boxes, sliders and
 * raw JSON editors) and binds each one to a configuration key. Each builder reads the current
 * value from _config, creates the control, and usually queues a save action (through Register or
 * _saveActions) that reads the control later and writes it back to _config. Combo builders pass
 * the options and the stored value through EnsureOption or EnsureIntOption before choosing a
 * selection, and fall back to the first item. Immediate writes happen only in the checkbox sync
 * and in sliders built with saveOnChange. Row builders put the control next to or under a
 * translated label via LabeledControl.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using Avalonia.Media;
using Avalonia.Threading;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow : ProtectedWindow
{
    /// <summary>
    /// Stores the new value under the key at once and copies it to every other checkbox in
    /// _alwaysUseVirtualCursorForRegionShotCheckBoxes. If setting IsChecked on those boxes brings
    /// control back here, the flag makes the nested call return immediately instead of writing and
    /// propagating again.
    /// </summary>
    private void SyncAlwaysUseVirtualCursorForRegionShotCheckBoxes(CheckBox source)
    {
        if (_syncingAlwaysUseVirtualCursorForRegionShotCheckBoxes)
        {
            return;
        }

        // An indeterminate (null) state counts as unchecked.
        var value = source.IsChecked == true;
        _syncingAlwaysUseVirtualCursorForRegionShotCheckBoxes = true;
        try
        {
            _config.SetBool(AlwaysUseVirtualCursorForRegionShotKey, value);

            foreach (var checkBox in _alwaysUseVirtualCursorForRegionShotCheckBoxes)
            {
                if (ReferenceEquals(checkBox, source))
                {
                    continue;
                }

                UiSafe.Do(checkBox, () => checkBox.IsChecked = value);
            }
        }
        finally
        {
            // Reset in finally so that an exception from SetBool or a UI update cannot leave the
            // flag set and silently block every later sync.
            _syncingAlwaysUseVirtualCursorForRegionShotCheckBoxes = false;
        }
    }

    /// <summary>
    /// The initial state comes from config. left becomes the left margin for indentation. With
    /// registerSave false, nothing is queued and the caller must persist the value itself, as the
    /// sync method above does.
    /// </summary>
    private CheckBox CheckRow(string key, string text, bool defaultValue, double left = 0, bool registerSave = true)
    {
        var check = new CheckBox
        {
            IsChecked = _config.GetBool(key, defaultValue),
            Margin = new Thickness(left, 0, 0, 5)
        };
        UiSafe.Do(check, () => check.Content = T(text));
        
        if (registerSave)
        {
            // The closure reads check.IsChecked when the save runs, so it stores the final state
            // rather than the state at creation.
            Register(() => _config.SetBool(key, check.IsChecked == true));
        }

        return check;
    }

    private CheckBox AddGridCheck(Grid grid, string key, string text, bool defaultValue, int row, int column)
    {
        var c = CheckRow(key, text, defaultValue);
        Grid.SetRow(c, row);
        Grid.SetColumn(c, column);
        grid.Children.Add(c);
        return c;
    }

    /// <summary>
    /// The stored string is matched case-insensitively against option values. If nothing matches,
    /// items[0] is selected, so the list from EnsureOption must not be empty.
    /// </summary>
    private ComboBox BoundCombo(string key, IReadOnlyList<Option> options, string defaultValue, double width = 220)
    {
        var current = _config.GetString(key, defaultValue);
        var items = EnsureOption(options, current);
        var combo = new ComboBox
        {
            ItemsSource = items,
            SelectedItem = items.FirstOrDefault(o => string.Equals(o.Value, current, StringComparison.OrdinalIgnoreCase)) ?? items[0],
            Width = width,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // If there is no selection or it is not an Option, defaultValue is written instead.
        Register(() => _config.SetString(key, (combo.SelectedItem as Option)?.Value ?? defaultValue));
        return combo;
    }

    /// <summary>
    /// Wraps plain strings as options whose value and text are the same. A non-blank stored value
    /// missing from the list is inserted first so it stays selectable. For example, values [A, B]
    /// with stored "C" give [C, A, B] with C selected.
    /// </summary>
    private ComboBox BoundStringCombo(string key, IReadOnlyList<string> values, string defaultValue, double width = 220)
    {
        var current = _config.GetString(key, defaultValue);
        var items = values.Select(x => new Option(x, x)).ToList();
        if (!string.IsNullOrWhiteSpace(current) && items.All(x => !string.Equals(x.Value, current, StringComparison.OrdinalIgnoreCase)))
        {
            items.Insert(0, new Option(current, current));
        }

        // A placeholder with an empty value keeps items[0] valid for BoundCombo when the list is
        // empty.
        if (items.Count == 0)
        {
            items.Add(new Option(string.Empty, T("Не найдено")));
        }

        return BoundCombo(key, items, defaultValue, width);
    }

    /// <summary>
    /// Lists the active devices of the given kind and picks the saved one by ID or by the
    /// separately stored name. When neither is saved, the first active device is selected. A saved
    /// ID that matches nothing is logged.
    /// </summary>
    private ComboBox BoundAudioDeviceCombo(string key, string nameKey, AudioDeviceKind kind, string defaultValue, double width = 220)
    {
        var savedId = _config.GetString(key, defaultValue);
        var savedName = _config.GetString(nameKey, string.Empty);
        var activeDevices = AudioDeviceService.GetActiveDevices(kind);
        var items = activeDevices
            .Select(x => new Option(x.Id, x.DisplayName))
            .ToList();

        var hasSavedSelection = !string.IsNullOrWhiteSpace(savedId) || !string.IsNullOrWhiteSpace(savedName);
        var selectedDevice = hasSavedSelection
            ? AudioDeviceService.FindOptionByIdOrName(activeDevices, savedId, savedName)
            : activeDevices.FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(savedId) && selectedDevice == null)
        {
            LogHelper.Log("[Settings] Saved " + key + " is not an active audio device: " + savedId);
        }

        if (items.Count == 0)
        {
            items.Add(new Option(string.Empty, T("Не найдено")));
        }

        // With no matching device this selects the first item, which is the "not found"
        // placeholder when no devices are active.
        var selectedOption = selectedDevice == null
            ? items.FirstOrDefault()
            : items.FirstOrDefault(x => string.Equals(x.Value, selectedDevice.Id, StringComparison.OrdinalIgnoreCase));

        var combo = new ComboBox
        {
            ItemsSource = items,
            SelectedItem = selectedOption,
            Width = width,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        // The display name is saved next to the ID so the lookup above can also match by name. An
        // empty ID, as from the placeholder, clears the stored name.
        Register(() =>
        {
            var option = combo.SelectedItem as Option;
            var idValue = option?.Value ?? defaultValue;
            _config.SetString(key, idValue);
            _config.SetString(nameKey, string.IsNullOrWhiteSpace(idValue) ? string.Empty : option?.Text);
        });
        return combo;
    }

    /// <summary>
    /// Integer version of BoundCombo. Matching uses exact equality, with items[0] as fallback and
    /// defaultValue written when nothing is selected.
    /// </summary>
    private ComboBox BoundIntCombo(string key, IReadOnlyList<IntOption> options, int defaultValue, double width = 220)
    {
        var current = _config.GetInt(key, defaultValue);
        var items = EnsureIntOption(options, current);
        var combo = new ComboBox
        {
            ItemsSource = items,
            SelectedItem = items.FirstOrDefault(o => o.Value == current) ?? items[0],
            Width = width,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Register(() => _config.SetInt(key, (combo.SelectedItem as IntOption)?.Value ?? defaultValue));
        return combo;
    }

    /// <summary>
    /// Replaces the items of an existing combo and reselects the current value the same way the
    /// builders do. No save action is registered here.
    /// </summary>
    private static void SetOptionComboItems(ComboBox combo, IReadOnlyList<Option> options, string currentValue)
    {
        var items = EnsureOption(options, currentValue);
        combo.ItemsSource = items;
        combo.SelectedItem = items.FirstOrDefault(o => string.Equals(o.Value, currentValue, StringComparison.OrdinalIgnoreCase)) ?? items[0];
    }

    private void AddCombo(
        Panel parent,
        string key,
        string label,
        IReadOnlyList<Option> options,
        string defaultValue,
        double labelWidth = 180,
        double width = 220,
        bool verticalLabel = false,
        bool saveAsDouble = false)
    {
        parent.Children.Add(ComboRow(key, label, options, defaultValue, labelWidth, width, verticalLabel, saveAsDouble));
    }

    /// <summary>
    /// Like BoundCombo but returns the combo wrapped in a labelled row. Its save action can store
    /// the value as a double or as a string.
    /// </summary>
    private Control ComboRow(
        string key,
        string label,
        IReadOnlyList<Option> options,
        string defaultValue,
        double labelWidth = 180,
        double width = 220,
        bool verticalLabel = false,
        bool saveAsDouble = false)
    {
        var current = _config.GetString(key, defaultValue);
        var items = EnsureOption(options, current);
        var combo = new ComboBox
        {
            ItemsSource = items,
            SelectedItem = items.FirstOrDefault(o => string.Equals(o.Value, current, StringComparison.OrdinalIgnoreCase)) ?? items[0],
            Width = width,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Register(() =>
        {
            var option = combo.SelectedItem as Option;
            if (saveAsDouble)
            {
                // The value is parsed with the invariant culture, so "1.5" works in any locale. If
                // parsing fails or nothing is selected, the key is left unchanged.
                if (double.TryParse(option?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                {
                    _config.SetDouble(key, value);
                }
            }
            else
            {
                var value = option?.Value ?? defaultValue;
                // For the Language key, the old value is read before it is overwritten because
                // TemplateUtils needs both the previous and the new language. Reversing the order
                // would pass the new value twice.
                if (string.Equals(key, "Language", StringComparison.OrdinalIgnoreCase))
                {
                    var previousLanguage = _config.GetString(key, defaultValue);
                    _config.SetString(key, value);
                    TemplateUtils.UpdateForeignInterviewDefaultsOnLanguageChange(_config, previousLanguage, value);
                }
                else
                {
                    _config.SetString(key, value);
                }
            }
        });
        return LabeledControl(label, combo, labelWidth, verticalLabel);
    }

    private void AddIntCombo(
        Panel parent,
        string key,
        string label,
        IReadOnlyList<IntOption> options,
        int defaultValue,
        double labelWidth = 180,
        double width = 220)
    {
        parent.Children.Add(IntComboRow(key, label, options, defaultValue, labelWidth, width));
    }

    private Control IntComboRow(
        string key,
        string label,
        IReadOnlyList<IntOption> options,
        int defaultValue,
        double labelWidth = 180,
        double width = 220)
    {
        var current = _config.GetInt(key, defaultValue);
        var items = EnsureIntOption(options, current);
        var combo = new ComboBox
        {
            ItemsSource = items,
            SelectedItem = items.FirstOrDefault(o => o.Value == current) ?? items[0],
            Width = width,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Register(() => _config.SetInt(key, (combo.SelectedItem as IntOption)?.Value ?? defaultValue));
        return LabeledControl(label, combo, labelWidth);
    }

    /// <summary>
    /// width sizes the text box. The label column always uses HotkeyGestureTextBoxWidth. Text is
    /// saved as typed, without any checks.
    /// </summary>
    private void AddTextBox(Panel parent, string key, string label, string defaultValue, double width)
    {
        var box = new TextBox
        {
            Text = _config.GetString(key, defaultValue),
            Width = width,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Register(() => _config.SetString(key, box.Text));
        parent.Children.Add(LabeledControl(label, box, HotkeyGestureTextBoxWidth));
    }

    private void AddIntText(Panel parent, string key, string label, int defaultValue, double width)
    {
        parent.Children.Add(IntRow(key, label, defaultValue, width));
    }

    private Control IntRow(string key, string label, int defaultValue, double width)
    {
        var box = new TextBox
        {
            Text = _config.GetInt(key, defaultValue).ToString(CultureInfo.InvariantCulture),
            Width = width,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Register(() =>
        {
            // Text that does not parse, such as "12a" or an empty box, is skipped and the stored
            // value is kept. NumberStyles.Integer accepts surrounding whitespace and a leading
            // sign, so " -5 " saves -5.
            if (int.TryParse(box.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                _config.SetInt(key, value);
            }
        });
        return LabeledControl(label, box, HotkeyGestureTextBoxWidth);
    }

    private void AddDoubleText(Panel parent, string key, string label, double defaultValue, double width)
    {
        var box = new TextBox
        {
            Text = _config.GetDouble(key, defaultValue).ToString("0.###", CultureInfo.InvariantCulture),
            Width = width,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Register(() =>
        {
            if (double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                _config.SetDouble(key, value);
            }
        });
        parent.Children.Add(LabeledControl(label, box, 300));
    }

    /// <summary>
    /// The slider snaps to multiples of tick. The stored value is read as an int or a double, then
    /// clamped into [min, max]. For example, with min 0, max 1 and a stored 1.4, the slider starts
    /// at 1. Returns the slider so callers can keep a reference to it.
    /// </summary>
    private Slider AddSlider(
        Panel parent,
        string key,
        string label,
        double defaultValue,
        double min,
        double max,
        double tick,
        bool percent = false,
        bool saveAsInt = false,
        bool saveOnChange = false,
        double labelWidth = 180,
        double sliderWidth = 220,
        double valueWidth = 56,
        double valueSpacing = 8,
        double sliderLeftOffset = 0,
        bool verticalLabel = false)
    {
        var value = saveAsInt ? _config.GetInt(key, (int)defaultValue) : _config.GetDouble(key, defaultValue);
        var slider = new Slider
        {
            Minimum = min,
            Maximum = max,
            TickFrequency = tick,
            IsSnapToTickEnabled = true,
            Width = sliderWidth,
            Margin = new Thickness(sliderLeftOffset, 0, 0, 0),
            Value = Math.Clamp(value, min, max)
        };
        var valueText = new TextBlock
        {
            Width = valueWidth,
            Margin = new Thickness(valueSpacing, 0, 0, 0),
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };

        void updateText()
        {
            valueText.Text = SettingsBoundsResolver.FormatSliderValue(slider.Value, percent, saveAsInt);
        }

        // Attached after Value is set in the initializer, so the first assignment does not trigger
        // a save. Each user change refreshes the value label and, when saveOnChange is set,
        // persists the value right away.
        slider.ValueChanged += (_, _) =>
        {
            updateText();
            if (saveOnChange)
            {
                SaveSliderValueOnChange(key, slider.Value, saveAsInt);
            }
        };
        // Fills the value label at start, since the handler above did not run for the initial
        // value.
        updateText();
        Register(() =>
        {
            if (saveAsInt)
            {
                // Math.Round uses banker's rounding by default, so 2.5 saves as 2 and 3.5 as 4.
                // Doubles are stored with three decimals.
                _config.SetInt(key, (int)Math.Round(slider.Value));
            }
            else
            {
                _config.SetDouble(key, Math.Round(slider.Value, 3));
            }
        });
        parent.Children.Add(LabeledControl(label, new StackPanel { Orientation = Orientation.Horizontal, Children = { slider, valueText } }, labelWidth, verticalLabel));
        return slider;
    }

    /// <summary>
    /// WindowOpacity and FontSize, matched case-insensitively, go to MainVisualSettingsStore and
    /// set MainVisualSettingsSaved. Any other key is written to a freshly loaded JsonConfigStore,
    /// saved, and published as AppState.Config. _config is not touched here, so the registered save
    /// action still writes its own copy later.
    /// </summary>
    private void SaveSliderValueOnChange(string key, double value, bool saveAsInt)
    {
        if (string.Equals(key, "WindowOpacity", StringComparison.OrdinalIgnoreCase))
        {
            MainVisualSettingsStore.SaveWindowOpacity(value);
            MainVisualSettingsSaved = true;
            return;
        }

        if (string.Equals(key, "FontSize", StringComparison.OrdinalIgnoreCase))
        {
            MainVisualSettingsStore.SaveFontSize((int)Math.Round(value));
            MainVisualSettingsSaved = true;
            return;
        }

        var config = JsonConfigStore.Load();
        if (saveAsInt)
        {
            config.SetInt(key, (int)Math.Round(value));
        }
        else
        {
            config.SetDouble(key, Math.Round(value, 3));
        }
        config.Save();
        AppState.Config = config;
    }

    /// <summary>
    /// With verticalLabel the wrapping label sits above the control. Otherwise both sit in one
    /// horizontal row, with the label sized to labelWidth.
    /// </summary>
    private Control LabeledControl(string label, Control control, double labelWidth = 180, bool verticalLabel = false)
    {
        if (verticalLabel)
        {
            var stackedRow = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 0, 0, 8) };
            stackedRow.Children.Add(new TextBlock
            {
                Text = T(label),
                Margin = new Thickness(0, 0, 0, 4),
                TextWrapping = TextWrapping.Wrap
            });
            stackedRow.Children.Add(control);
            return stackedRow;
        }

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10), VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(Label(label, labelWidth));
        row.Children.Add(control);
        return row;
    }

    /// <summary>
    /// Edits a key as raw JSON text, defaulting to "[]" when the key is absent.
    /// </summary>
    private Control JsonEditor(string key, string label)
    {
        var box = new TextBox
        {
            Text = _config.GetRawJson(key, "[]"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 130,
            Width = 460,
            HorizontalAlignment = HorizontalAlignment.Left,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 11
        };
        // Added to _saveActions directly because this action returns a message: null when
        // TrySetRawJson accepts the text, otherwise the label followed by the rejection reason.
        _saveActions.Add(() => _config.TrySetRawJson(key, box.Text, out var reason) ? null : label + ": " + reason);
        var panel = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 0, 0, 10) };
        panel.Children.Add(new TextBlock { Text = T(label), Margin = new Thickness(0, 0, 0, 4) });
        panel.Children.Add(box);
        return panel;
    }

    private static Border Divider()
    {
        var divider = new Border();
        // Its look comes entirely from the "divider" style class.
        divider.Classes.Add("divider");
        return divider;
    }

    /// <summary>
    /// Adds one auto-height row per control and places each control in the row that matches its
    /// position in the argument list.
    /// </summary>
    private static Grid GridRows(params Control[] rows)
    {
        var grid = new Grid();
        for (var i = 0; i < rows.Length; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetRow(rows[i], i);
            grid.Children.Add(rows[i]);
        }
        return grid;
    }
}
