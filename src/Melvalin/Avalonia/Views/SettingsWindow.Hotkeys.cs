/*
 * Builds the hotkey part of the settings window and the FPS field for the mouse-cursor protection
 * mirror. Hotkey actions are loaded once into a shared list. They are shown as rows grouped by
 * category, and the modifier-protection actions get a section of their own at the end. Each row's
 * text box edits its action object in place, checks for duplicates across the whole list, syncs
 * other boxes for the same action and reports the change. The hotkey list is written only when the
 * save actions run. Modifier-protection checkboxes that share a config key are kept in step, and
 * each change is written to config at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Melvalin.Avalonia.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Path = Avalonia.Controls.Shapes.Path;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow : ProtectedWindow
{
    private Control BuildMouseCursorProtectionMirrorFpsPanel(CheckBox autoChangeMouseCursorCheckBox)
    {
        // A stored value out of range is pulled back into 1..30, with 20 when nothing is stored:
        // 45 shows as 30, 0 shows as 1.
        int savedFps = Math.Clamp(_config.GetInt("MouseCursorProtectionMirrorFps", 20), 1, 30);
        var fpsTextBox = new TextBox
        {
            Text = savedFps.ToString(CultureInfo.InvariantCulture),
            Width = 54,
            HorizontalAlignment = HorizontalAlignment.Left,
            Watermark = "FPS",
        };
        var panel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Margin = new Thickness(24, -2, 0, 8),
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        new TextBlock { Text = "FPS", Width = 34, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) },
                        fpsTextBox,
                    },
                },
                Hint("Уменьшайте значение, если режим притормаживает"),
            },
        };

        // The FPS box is enabled only while the cursor checkbox is checked; a null (indeterminate)
        // state counts as unchecked. The change is run through the UI dispatcher.
        void ApplyFpsEnabled()
        {
            Dispatcher.UIThread.Invoke(() => fpsTextBox.IsEnabled = autoChangeMouseCursorCheckBox.IsChecked == true);
        }

        autoChangeMouseCursorCheckBox.IsCheckedChanged += (_, _) => ApplyFpsEnabled();
        // Called once up front so the box matches the checkbox's initial state before any toggle.
        ApplyFpsEnabled();

        // The typed text is parsed only at save time through
        // NormalizeMouseCursorProtectionMirrorFps, not on each keystroke; returning null reports
        // no error for this step.
        _saveActions.Add(() =>
        {
            _config.SetInt("MouseCursorProtectionMirrorFps", NormalizeMouseCursorProtectionMirrorFps(fpsTextBox.Text));
            return null;
        });

        return panel;
    }

    private async Task ShowMouseCursorProtectionTemplateWarningAsync()
    {
        // Shows a modal notice owned by this window; the dialog's result is ignored.
        await OwnedDialogHelper.ShowDialogAsync<bool?>(
            MessageDialogWindow.CreateWithText(
                "Режим сохранения курсора",
                "В данном режиме выбор шаблона на главной форме недоступен. Используйте горячие клавиши для переключения шаблонов."),
            this);
    }

    internal event Action<IReadOnlyList<HotkeyActionConfig>>? HotkeysChanged;

    private Control BuildHotkeysPanel()
    {
        var panel = Section("Горячие клавиши");
        AddAlwaysUseVirtualCursorForRegionShotCheckBox(panel);
        panel.Children.Add(Hint(Tr("hotkeys_double_click_hint")));
        // AI-model hotkeys are kept out of the list below and set in their own dialog.
        var aiModelHotkeysButton = new Button { Content = T("Горячие клавиши для ИИ моделей"), Height = 26, Margin = new Thickness(0, 0, 0, 10) };
        // The click handler awaits the dialog, so the button's handler completes only after the
        // dialog closes.
        aiModelHotkeysButton.Click += async (_, _) => await ShowAiModelHotkeyDialogAsync();
        panel.Children.Add(aiModelHotkeysButton);
        var list = Vertical(0);
        var actions = GetHotkeyActions();
        // Only actions visible in settings are listed here. Modifier-protection, AI-model and
        // answer-clarification actions are left out. Groups appear in the order their category
        // first occurs in the list, since LINQ GroupBy keeps that order.
        foreach (var group in actions.Where(x => HotkeyActionVisibility.IsVisibleInSettings(x.Id) && !IsModifierProtectionHotkeyAction(x.Id) && !AiModelHotkeyActions.IsActionId(x.Id) && !AnswerClarificationHotkeyActions.IsActionId(x.Id)).GroupBy(x => x.Category))
        {
            var headerText = new TextBlock { FontWeight = FontWeight.Bold };
            UiSafe.Do(headerText, () => headerText.Text = T(group.Key));
            var categoryHeader = new Border
            {
                Padding = new Thickness(4),
                Margin = new Thickness(0, 8, 0, 4),
                Child = headerText,
            };
            categoryHeader.Classes.Add("hotkey-section-header");
            list.Children.Add(categoryHeader);
            list.Children.Add(HotkeyHeader());
            // Within a category, rows follow DefaultIndex rather than list order.
            foreach (var action in group.OrderBy(x => x.DefaultIndex))
            {
                // The full action list is passed, not the group, so duplicate checks in the row
                // cover every action, including filtered-out ones.
                list.Children.Add(EditableHotkeyRow(action, actions));
            }
        }

        // Added after the regular categories; this call may append new actions to the shared list,
        // and those are then saved with the rest.
        AddModifierProtectionHotkeySection(list, actions);
        panel.Children.Add(list);
        WrapContentInFrame(panel, 1);
        return panel;
    }

    private List<HotkeyActionConfig> GetHotkeyActions()
    {
        // Loaded lazily once; later calls return the same list, so edits made through any row stay
        // in memory until save.
        _hotkeyActions ??= HotkeysConfigStore.Load();
        // Guarded by a flag, so repeated calls still add only one save action.
        RegisterHotkeysSaveAction();
        return _hotkeyActions;
    }

    private void RegisterHotkeysSaveAction()
    {
        if (_hotkeysSaveRegistered)
        {
            return;
        }

        _hotkeysSaveRegistered = true;

        // At save time the whole list is checked. On a duplicate, the formatted message is
        // returned and nothing is written. Otherwise the list, including any appended
        // modifier-protection actions, is saved and null is returned.
        _saveActions.Add(() =>
        {
            // Falls back to a fresh load if the panel was never built, so the check still runs on
            // the stored data.
            var checkedActions = _hotkeyActions ?? HotkeysConfigStore.Load();
            if (FindDuplicateHotkey(checkedActions) is { } duplicate)
            {
                return FormatHotkeyDuplicateMessage(duplicate.Item1, duplicate.Item2);
            }

            HotkeysConfigStore.Save(checkedActions);
            return null;
        });
    }

    private static bool IsModifierProtectionHotkeyAction(string actionId)
    {
        // Ids are compared case-insensitively here and in GetOrAddModifierProtectionHotkeyAction,
        // so stored ids differing only in case still match.
        return ModifierProtectionHotkeys.Any(x => string.Equals(x.HotkeyActionId, actionId, StringComparison.OrdinalIgnoreCase));
    }

    private void AddModifierProtectionHotkeySection(Panel rows, List<HotkeyActionConfig> actions)
    {
        var headerText = new TextBlock { FontWeight = FontWeight.Bold };
        UiSafe.Do(headerText, () => headerText.Text = Tr("hotkey_category_key_protection"));
        var categoryHeader = new Border
        {
            Padding = new Thickness(4),
            Margin = new Thickness(0, 8, 0, 4),
            Child = headerText,
        };
        categoryHeader.Classes.Add("hotkey-section-header");
        rows.Children.Add(categoryHeader);
        rows.Children.Add(ModifierProtectionHotkeyHeader());

        foreach (var binding in ModifierProtectionHotkeys)
        {
            var action = GetOrAddModifierProtectionHotkeyAction(binding, actions);
            rows.Children.Add(EditableHotkeyRow(action, actions));
        }
    }

    private static HotkeyActionConfig GetOrAddModifierProtectionHotkeyAction(ModifierProtectionHotkeyBinding binding, List<HotkeyActionConfig> actions)
    {
        // A matching action is reused so the stored gesture is kept. When none exists, one is
        // created with an empty gesture and DefaultIndex equal to the current count, which sorts
        // it after the existing actions (with 12 actions it gets 12). It is appended to the shared
        // list so it is saved.
        var existing = actions.FirstOrDefault(x => string.Equals(x.Id, binding.HotkeyActionId, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            return existing;
        }

        var action = new HotkeyActionConfig(binding.HotkeyActionId, binding.Category, binding.DisplayName, string.Empty)
        {
            DefaultIndex = actions.Count,
        };
        actions.Add(action);
        return action;
    }

    private Grid EditableModifierProtectionHotkeyRow(ModifierProtectionHotkeyBinding binding, List<HotkeyActionConfig> actions)
    {
        // Reuses the standard row so gesture editing, duplicate checks and syncing behave the same
        // as in the other rows.
        var action = GetOrAddModifierProtectionHotkeyAction(binding, actions);
        var row = EditableHotkeyRow(action, actions);

        // EditableHotkeyRow always starts with a TextBlock; replace it with a checkbox.
        if (row.Children.Count > 0)
            row.Children.RemoveAt(0);

        var checkBox = CreateModifierProtectionCheckBox(binding);
        // The checkbox takes column 0, the label's old place, so the text box and clear button
        // keep their columns.
        Grid.SetColumn(checkBox, 0);
        row.Children.Add(checkBox);
        return row;
    }

    private CheckBox CreateModifierProtectionCheckBox(ModifierProtectionHotkeyBinding binding)
    {
        var checkBox = new CheckBox
        {
            IsChecked = _config.GetBool(binding.ConfigKey, false),
            Margin = new Thickness(0, 0, 0, 5),
        };
        UiSafe.Do(checkBox, () => checkBox.Content = Tr(binding.LabelTranslationKey));

        RegisterModifierProtectionCheckBox(binding.ConfigKey, checkBox);
        return checkBox;
    }

    private void RegisterModifierProtectionCheckBox(string configKey, CheckBox checkBox)
    {
        // Several checkboxes may share one config key; all of them are kept in a list so a toggle
        // on one can be mirrored to the others.
        if (!_modifierProtectionCheckBoxes.TryGetValue(configKey, out var items))
        {
            items = new List<CheckBox>();
            _modifierProtectionCheckBoxes[configKey] = items;
        }

        items.Add(checkBox);
        RegisterModifierProtectionSaveAction(configKey);
        checkBox.IsCheckedChanged += (_, _) => SyncModifierProtectionCheckBoxes(configKey, checkBox);
    }

    private void RegisterModifierProtectionSaveAction(string configKey)
    {
        // HashSet.Add returns false for a key already present, so each config key gets exactly one
        // save step however many checkboxes use it.
        if (!_modifierProtectionSaveRegistered.Add(configKey))
        {
            return;
        }

        Register(() =>
        {
            // Reads the first checkbox, since syncing keeps the others equal. Without a checkbox,
            // the stored value is written back unchanged.
            var value = _modifierProtectionCheckBoxes.TryGetValue(configKey, out var items) && items.Count > 0
                ? items[0].IsChecked == true
                : _config.GetBool(configKey, false);
            _config.SetBool(configKey, value);
        });
    }

    private void SyncModifierProtectionCheckBoxes(string configKey, CheckBox source)
    {
        // Setting IsChecked on the other boxes raises their IsCheckedChanged, which calls back
        // here; the flag makes those nested calls return at once instead of looping.
        if (_syncingModifierProtectionCheckBoxes)
        {
            return;
        }

        var value = source.IsChecked == true;
        _syncingModifierProtectionCheckBoxes = true;
        try
        {
            // The flag is written to config right away, before the save step runs.
            _config.SetBool(configKey, value);
            if (!_modifierProtectionCheckBoxes.TryGetValue(configKey, out var items))
            {
                return;
            }

            foreach (var checkBox in items)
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
            // Reset in finally so a failure while updating one box does not leave syncing switched
            // off for good.
            _syncingModifierProtectionCheckBoxes = false;
        }
    }

    private Grid EditableHotkeyRow(HotkeyActionConfig action, IReadOnlyList<HotkeyActionConfig> actions)
    {
        // Columns hold the label, the gesture box and the clear button. Keyboard and mouse
        // bindings sit in separate fields, and each edit here clears the other field.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(HotkeyGridColumnDefinitions),
            Margin = new Thickness(0, 0, 0, 2),
        };

        var actionText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        UiSafe.Do(actionText, () => actionText.Text = GetHotkeyDisplayName(action));
        grid.Children.Add(actionText);

        // The box shows the keyboard gesture, or the mouse gesture when no keyboard gesture is
        // set.
        var currentGesture = string.IsNullOrWhiteSpace(action.Gesture) ? action.MouseGesture : action.Gesture;
        var gestureText = new TextBox
        {
            Text = currentGesture,
            Width = HotkeyGestureTextBoxWidth,
            Height = 24,
            TextAlignment = TextAlignment.Center,
        };
        UiSafe.Do(gestureText, () => gestureText.Watermark = Tr("hotkeys_toggle_hotkey_short"));
        RegisterHotkeyTextBox(action, gestureText);
        // Tunnel routing with handled events included lets this handler see keys before the
        // TextBox turns them into typed text. Marking the event handled keeps the raw keystroke
        // out of the box.
        gestureText.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // Backspace or Delete clears both bindings instead of editing the text.
            if (e.Key is Key.Back or Key.Delete)
            {
                action.Gesture = string.Empty;
                action.MouseGesture = string.Empty;
                UiSafe.Do(gestureText, () => gestureText.Text = string.Empty);
                SyncHotkeyTextBoxes(action, gestureText);
                NotifyHotkeysChanged(actions);
                e.Handled = true;
                return;
            }

            var gesture = HotkeyGestureFormatter.Format(e);
            // A blank formatted gesture leaves the event unhandled, so the TextBox treats the key
            // normally.
            if (!string.IsNullOrWhiteSpace(gesture))
            {
                // On a conflict the action keeps its old binding and the box is reset to show it.
                if (TryFindDuplicateHotkey(actions, action, gesture, out var duplicate))
                {
                    ShowHotkeyDuplicateMessage(gesture, duplicate);
                    RestoreHotkeyTextBox(gestureText, action);
                    e.Handled = true;
                    return;
                }

                action.Gesture = gesture;
                action.MouseGesture = string.Empty;
                UiSafe.Do(gestureText, () => gestureText.Text = gesture);
                SyncHotkeyTextBoxes(action, gestureText);
                NotifyHotkeysChanged(actions);
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel, true);
        // A pointer press on the box records a mouse gesture and clears any keyboard gesture; a
        // press that formats to blank is left to normal focus and caret handling.
        gestureText.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            var gesture = HotkeyGestureFormatter.Format(e, gestureText);
            if (string.IsNullOrWhiteSpace(gesture))
            {
                return;
            }

            if (TryFindDuplicateHotkey(actions, action, gesture, out var duplicate))
            {
                ShowHotkeyDuplicateMessage(gesture, duplicate);
                RestoreHotkeyTextBox(gestureText, action);
                e.Handled = true;
                return;
            }

            action.Gesture = string.Empty;
            action.MouseGesture = gesture;
            UiSafe.Do(gestureText, () => gestureText.Text = gesture);
            SyncHotkeyTextBoxes(action, gestureText);
            NotifyHotkeysChanged(actions);
            e.Handled = true;
        }, RoutingStrategies.Tunnel, true);
        // When focus leaves, typed text is committed. Blank text clears both bindings, and any
        // other text is stored as a keyboard gesture after the duplicate check.
        gestureText.LostFocus += (_, _) =>
        {
            var text = (gestureText.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                action.Gesture = string.Empty;
                action.MouseGesture = string.Empty;
                UiSafe.Do(gestureText, () => gestureText.Text = string.Empty);
                SyncHotkeyTextBoxes(action, gestureText);
                NotifyHotkeysChanged(actions);
                return;
            }

            // Text equal to the current mouse gesture, with no keyboard gesture set, means the box
            // only shows the mouse binding. Returning here keeps it from being stored as a
            // keyboard gesture.
            if (string.Equals(text, action.MouseGesture, StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(action.Gesture))
            {
                return;
            }

            if (TryFindDuplicateHotkey(actions, action, text, out var duplicate))
            {
                ShowHotkeyDuplicateMessage(text, duplicate);
                RestoreHotkeyTextBox(gestureText, action);
                return;
            }

            action.Gesture = text;
            if (!string.IsNullOrWhiteSpace(text))
            {
                action.MouseGesture = string.Empty;
            }

            SyncHotkeyTextBoxes(action, gestureText);
            NotifyHotkeysChanged(actions);
        };
        Grid.SetColumn(gestureText, 1);
        grid.Children.Add(gestureText);

        var clearButton = new Button
        {
            Width = 28,
            Height = 24,
            Padding = new Thickness(0),
            Content = new Path
            {
                Data = Geometry.Parse(CrossIconPathData),
                Width = 11,
                Height = 11,
                Stretch = Stretch.Uniform,
                Classes = { "header-path-icon" },
                IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // Clears both bindings and syncs like Backspace, but through a button.
        clearButton.Click += (_, _) =>
        {
            action.Gesture = string.Empty;
            action.MouseGesture = string.Empty;
            UiSafe.Do(gestureText, () => gestureText.Text = string.Empty);
            SyncHotkeyTextBoxes(action, gestureText);
            NotifyHotkeysChanged(actions);
        };
        Grid.SetColumn(clearButton, 2);
        grid.Children.Add(clearButton);
        return grid;
    }
}
