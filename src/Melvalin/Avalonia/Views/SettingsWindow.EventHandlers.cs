/*
 * Handles the settings window's hotkey capture, knowledge-base status and file list, screenshot
 * folder choice and prompt-template editor state. The hotkey handlers store either a keyboard
 * gesture or a mouse gesture for one action, and storing one clears the other. Before storing,
 * they reject a gesture already used by another action in the list, then sync the sibling text
 * boxes and notify the window. The knowledge handlers save as soon as a setting changes and
 * rebuild the file list from a server response, with a delete button for each file. The template
 * state ties a combo, a use checkbox and a text box to config keys for the template list and the
 * selected index.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow : ProtectedWindow
{
    private sealed partial class HotkeyTextBoxHandlers
    {
        /// <summary>
        /// Backspace or Delete clears the binding instead of being recorded, so neither key can be
        /// bound through this box. Any other key is formatted, checked for duplicates and stored as
        /// the keyboard gesture.
        /// </summary>
        internal void HotkeyTextBox_OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Back || e.Key == Key.Delete)
            {
                action.Gesture = string.Empty;
                action.MouseGesture = string.Empty;
                UiSafe.Do(gestureText, () => gestureText.Text = string.Empty);
                settingsWindow.SyncHotkeyTextBoxes(action, gestureText);
                settingsWindow.NotifyHotkeysChanged(actions);
                // Marking the event handled stops the text box from also applying the key as an
                // ordinary edit to its text.
                e.Handled = true;
                return;
            }

            // A blank formatted gesture leaves the event unhandled and the binding unchanged.
            var gesture = HotkeyGestureFormatter.Format(e);
            if (string.IsNullOrWhiteSpace(gesture))
                return;

            // On a duplicate, the message names the action that owns the gesture and the box
            // reverts to this action's current binding. The action itself is not modified.
            if (TryFindDuplicateHotkey(actions, action, gesture, out var duplicate))
            {
                settingsWindow.ShowHotkeyDuplicateMessage(gesture, duplicate!);
                RestoreHotkeyTextBox(gestureText, action);
                e.Handled = true;
                return;
            }

            action.Gesture = gesture;
            // Keyboard and mouse gestures exclude each other per action, so recording a key drops
            // any mouse binding.
            action.MouseGesture = string.Empty;
            UiSafe.Do(gestureText, () => gestureText.Text = gesture);
            settingsWindow.SyncHotkeyTextBoxes(action, gestureText);
            settingsWindow.NotifyHotkeysChanged(actions);
            e.Handled = true;
        }

        /// <summary>
        /// This mirrors the key handler, but the result goes into MouseGesture and the keyboard
        /// gesture is cleared. The text box is passed so the formatter can take the pointer point
        /// relative to it.
        /// </summary>
        internal void HotkeyTextBox_OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            var gesture = HotkeyGestureFormatter.Format(e, gestureText);
            if (string.IsNullOrWhiteSpace(gesture))
                return;

            if (TryFindDuplicateHotkey(actions, action, gesture, out var duplicate))
            {
                settingsWindow.ShowHotkeyDuplicateMessage(gesture, duplicate!);
                RestoreHotkeyTextBox(gestureText, action);
                e.Handled = true;
                return;
            }

            action.Gesture = string.Empty;
            action.MouseGesture = gesture;
            UiSafe.Do(gestureText, () => gestureText.Text = gesture);
            settingsWindow.SyncHotkeyTextBoxes(action, gestureText);
            settingsWindow.NotifyHotkeysChanged(actions);
            e.Handled = true;
        }

        /// <summary>
        /// Commits text typed by hand when focus leaves. Empty text clears both bindings. Text
        /// equal to the current mouse gesture is kept as a mouse binding. Anything else is
        /// duplicate-checked and stored as a keyboard gesture.
        /// </summary>
        internal void HotkeyTextBox_OnLostFocus(object? sender, RoutedEventArgs e)
        {
            var value = (gestureText.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                action.Gesture = string.Empty;
                action.MouseGesture = string.Empty;
                UiSafe.Do(gestureText, () => gestureText.Text = string.Empty);
                settingsWindow.SyncHotkeyTextBoxes(action, gestureText);
                settingsWindow.NotifyHotkeysChanged(actions);
                return;
            }

            // The box shows a mouse gesture as text, so without this check, leaving focus would
            // turn a mouse binding into a keyboard one. The comparison ignores case.
            if (string.Equals(value, action.MouseGesture, StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(action.Gesture))
            {
                return;
            }

            if (TryFindDuplicateHotkey(actions, action, value, out var duplicate))
            {
                settingsWindow.ShowHotkeyDuplicateMessage(value, duplicate!);
                RestoreHotkeyTextBox(gestureText, action);
                return;
            }

            // The text is already in the box, so only the model and sibling boxes are updated
            // here.
            action.Gesture = value;
            if (!string.IsNullOrWhiteSpace(value))
                action.MouseGesture = string.Empty;
            settingsWindow.SyncHotkeyTextBoxes(action, gestureText);
            settingsWindow.NotifyHotkeysChanged(actions);
        }
    }

    /// <summary>
    /// The dependent knowledge controls are refreshed, then the settings are saved right away
    /// without waiting for a save button.
    /// </summary>
    private void OnShowKnowledgeButtonCheckBoxChanged(object? sender, RoutedEventArgs e)
    {
        UpdateKnowledgeSettingsState();
        SaveKnowledgeSettingsImmediately();
    }

    private void OnKnowledgeSettingChanged(object? sender, RoutedEventArgs e)
    {
        SaveKnowledgeSettingsImmediately();
    }

    /// <summary>
    /// Assigns the localized warning and returns the same string to the caller.
    /// </summary>
    private static string ApplyKnowledgeWarningText(TextBlock warningText)
    {
        return warningText.Text = Tr("knowledge_warning");
    }

    private object ApplyKnowledgeShowButtonText()
    {
        var text = Tr("knowledge_show_button");
        _showKnowledgeButtonCheckBox.Content = text;
        return text;
    }

    private async void OnUploadKnowledgeFileButtonClick(object? sender, RoutedEventArgs e)
    {
        await ChooseKnowledgeFileAsync();
    }

    /// <summary>
    /// Maps the server status to a localized message. A null status or an unknown value shows the
    /// no-data text. A FINISHED status shows the stored size, and a missing size counts as zero.
    /// </summary>
    private void ShowKnowledgeUploadStatus(KnowledgeStatusResponse? status)
    {
        UiSafe.Do(_knowledgeStatusText, () =>
        {
            // The in-progress flag is set inside the UI callback, so it changes together with the
            // displayed text.
            _knowledgeUploadInProgress = string.Equals(status?.Status, "IN_PROGRESS", StringComparison.OrdinalIgnoreCase);
            _knowledgeStatusText.Text = status?.Status switch
            {
                "IN_PROGRESS" => Tr("knowledge_processing_long"),
                "FINISHED" => Tf("knowledge_processing_finished", FormatMegabytes(status?.DataSizeBytes ?? 0)),
                "ERROR" => Tr("knowledge_processing_error"),
                "NOT_FOUND" => Tr("knowledge_no_data"),
                _ => Tr("knowledge_no_data")
            };
            // Only ERROR is shown in dark red. Every other status, including no data, uses green.
            _knowledgeStatusText.Foreground = string.Equals(status?.Status, "ERROR", StringComparison.OrdinalIgnoreCase)
                ? Brushes.DarkRed
                : Brushes.Green;
        });
    }

    /// <summary>
    /// Rebuilds the knowledge file list. A null or unsuccessful response leaves the current list
    /// and totals as they were, because the clear happens only after that check.
    /// </summary>
    private void UpdateKnowledgeFilesList(KnowledgeFilesResponse? response)
    {
        UiSafe.Do(_knowledgeFilesPanel, () =>
        {
            if (response is null || !response.Success) return;

            _knowledgeFilesPanel.Children.Clear();
            if (response.TotalSizeBytes > 0 || response.Files.Count > 0)
            {
                // The usage share is computed from bytes. For example, 5242880 of 20971520 bytes
                // gives 25.0, formatted with invariant culture as "25.0". A maximum of zero shows
                // 0 instead of dividing.
                var percentage = response.MaxSizeBytes > 0
                    ? response.TotalSizeBytes * 100.0 / response.MaxSizeBytes
                    : 0;
                _knowledgeTotalSizeText.Text = Tf("knowledge_used_size",
                    FormatMegabytes(response.TotalSizeBytes),
                    FormatMegabytes(response.MaxSizeBytes),
                    percentage.ToString("F1", System.Globalization.CultureInfo.InvariantCulture));
                _knowledgeTotalSizeText.IsVisible = true;
            }
            else
            {
                // With no files and no used size, the total line is hidden rather than showing
                // zeros.
                _knowledgeTotalSizeText.Text = string.Empty;
                _knowledgeTotalSizeText.IsVisible = false;
            }

            foreach (var file in response.Files)
            {
                // Each row gives the name the remaining width, and the size and delete button take
                // only the width they need.
                var row = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto")
                };

                var name = new TextBlock
                {
                    Text = file.Filename,
                    FontWeight = FontWeight.Bold,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                };
                row.Children.Add(name);

                var size = new TextBlock
                {
                    Text = $"{FormatMegabytes(file.DataSizeBytes)} {Tr("mb")}",
                    Foreground = Brushes.Gray,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 0, 0)
                };
                Grid.SetColumn(size, 1);
                row.Children.Add(size);

                var deleteButton = new Button
                {
                    Content = new global::Avalonia.Controls.Shapes.Path
                    {
                        // The cross icon geometry is parsed again for each row from the shared
                        // path data.
                        Data = Geometry.Parse(CrossIconPathData),
                        Classes = { "header-path-icon" }
                    },
                    Width = 20,
                    Height = 20,
                    Padding = new Thickness(0),
                    Margin = new Thickness(5, 0, 0, 0),
                    Tag = file.Id
                };
                // The foreach variable is a fresh variable on each pass, so each button's handler
                // deletes its own file id.
                deleteButton.Click += async (_, _) => await DeleteKnowledgeFileAsync(file.Id);
                Grid.SetColumn(deleteButton, 2);
                row.Children.Add(deleteButton);

                // A new border brush is created for every row from the configured theme.
                _knowledgeFilesPanel.Children.Add(new Border
                {
                    BorderBrush = ApplicationThemeService.CreateConfiguredBorderBrush(),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(3),
                    Margin = new Thickness(0, 0, 0, 5),
                    Child = row
                });
            }
        });
    }

    private object ApplyHistoryButtonText()
    {
        var text = T("Открыть историю");
        historyButton.Content = text;
        return text;
    }

    private async void OnHistoryButtonClick(object? sender, RoutedEventArgs e)
    {
        await OpenSessionHistoryAsync();
    }

    private object ApplySelectDirectoryButtonText()
    {
        var text = T("Изменить…");
        selectDirectoryButton.Content = text;
        return text;
    }

    private static string ApplyScreenshotDirectoryLabelText(TextBlock directoryLabel)
    {
        return directoryLabel.Text = T("Папка скриншотов:");
    }

    /// <summary>
    /// Starts from the folder resolved from config. A null result, such as a cancelled picker,
    /// leaves the label and config unchanged. Otherwise both the label and config get the new
    /// folder.
    /// </summary>
    private async void OnSelectDirectoryButtonClick(object? sender, RoutedEventArgs e)
    {
        var currentDirectory = ScreenshotDirectoryService.ResolveDirectory(_config);
        var selectedDirectory = await SelectScreenshotDirectoryAsync(currentDirectory);
        if (selectedDirectory is not null)
        {
            currentDirectory = selectedDirectory;
            UiSafe.Do(directoryText, () => directoryText.Text = currentDirectory);
            ScreenshotDirectoryService.SetConfiguredDirectory(_config, currentDirectory);
        }
    }

    private sealed partial class TemplateEditorState
    {
        /// <summary>
        /// One instance serves either the review or the shot template editor, and isReview chooses
        /// which window flag and last-index slot it uses.
        /// </summary>
        public ComboBox combo = null!;
        public CheckBox useBox = null!;
        public bool isReview;
        public SettingsWindow settingsWindow = null!;
        public TextBox textBox = null!;
        public StackPanel templateSection = null!;
        /// <summary>
        /// Config key of the template list that feeds the combo.
        /// </summary>
        public string listKey = string.Empty;
        /// <summary>
        /// Config key for the selected template index. It holds -1 while templates are not in use.
        /// </summary>
        public string indexKey = string.Empty;
        /// <summary>
        /// Raised only while the combo's items and selection are set from code, to mark those
        /// changes as programmatic.
        /// </summary>
        public bool updatingTemplateUi;
        public TextBlock counter = null!;
        public string defaultTextKey = string.Empty;

        /// <summary>
        /// Editing is forced off unless the use box is checked and an item is selected. While the
        /// editor is enabled, the text box becomes read-only when not editing, and the icon shows
        /// save while editing and edit otherwise.
        /// </summary>
        internal void SetEditingState(bool editing, bool focus = true)
        {
            var hasSelection = combo.SelectedIndex >= 0;
            if (editing && (useBox.IsChecked != true || !hasSelection))
                editing = false;

            if (isReview)
                settingsWindow._isEditingReviewTemplate = editing;
            else
                settingsWindow._isEditingShotTemplate = editing;

            textBox.IsEnabled = useBox.IsChecked == true && hasSelection;
            textBox.IsReadOnly = !editing;
            SetTemplateIconState(editButton, editing ? TemplateSavePathData : TemplateEditPathData);

            if (editing && focus)
            {
                textBox.Focus();
                // Placing the caret at the end lets typing continue after the existing template
                // text.
                textBox.CaretIndex = textBox.Text?.Length ?? 0;
            }
        }

        /// <summary>
        /// An unused section is dimmed to half opacity. The combo needs at least one item, and the
        /// edit, delete and text controls need a selection. Losing either condition ends editing
        /// without moving focus.
        /// </summary>
        internal void UpdateTemplateUsage()
        {
            var enabled = useBox.IsChecked == true;
            templateSection.IsEnabled = enabled;
            templateSection.Opacity = enabled ? 1.0 : 0.5;

            var hasSelection = combo.SelectedIndex >= 0;
            combo.IsEnabled = enabled && combo.ItemCount > 0;
            editButton.IsEnabled = enabled && hasSelection;
            deleteButton.IsEnabled = enabled && hasSelection;
            textBox.IsEnabled = enabled && hasSelection;
            if (!enabled || !hasSelection)
                SetEditingState(false, focus: false);
        }

        /// <summary>
        /// Chooses the index in this order: an explicit selectIndex, then the last item, then the
        /// current selection, then the stored index or 0. Each is clamped to the list. For example,
        /// with 3 names, selectIndex 7 gives 2 and a stored -1 gives 0. An empty list gives -1.
        /// </summary>
        internal void RefreshTemplateList(bool keepSelection = true, bool selectLast = false, int? selectIndex = null)
        {
            var names = settingsWindow._config.GetList<PromptTemplateModel>(listKey).Select(x => x.Name).ToList();
            var index = -1;
            if (names.Count > 0)
            {
                if (selectIndex.HasValue)
                    index = Math.Clamp(selectIndex.Value, 0, names.Count - 1);
                else if (selectLast)
                    index = names.Count - 1;
                else if (keepSelection && combo.SelectedIndex >= 0)
                    index = Math.Clamp(combo.SelectedIndex, 0, names.Count - 1);
                else
                {
                    var lastIdx = settingsWindow._config.GetInt(indexKey, -1);
                    index = lastIdx >= 0 ? Math.Clamp(lastIdx, 0, names.Count - 1) : 0;
                }
            }

            updatingTemplateUi = true;
            combo.ItemsSource = names;
            combo.SelectedIndex = index;
            updatingTemplateUi = false;

            // The index is stored only while the template is in use, so the -1 written on disable
            // stays in config.
            if (useBox.IsChecked == true)
                settingsWindow._config.SetInt(indexKey, index);
            settingsWindow.RefreshTemplatePreview(listKey, combo, textBox, counter);
            UpdateTemplateUsage();
        }

        /// <summary>
        /// On enable, the remembered index is restored. If it is out of range, it falls back to 0,
        /// or to -1 for an empty list, so a remembered 4 with 2 items gives 0. On disable, the
        /// current selection is remembered before the config index is set to -1.
        /// </summary>
        internal void OnUseBoxChanged(object? _, RoutedEventArgs __)
        {
            if (useBox.IsChecked == true)
            {
                var items = settingsWindow._config.GetList<PromptTemplateModel>(listKey);
                var lastIndex = settingsWindow.GetLastTemplateIndex(isReview);
                if (lastIndex < 0 || lastIndex >= items.Count)
                    lastIndex = items.Count > 0 ? 0 : -1;
                combo.SelectedIndex = lastIndex;
                settingsWindow._config.SetInt(indexKey, lastIndex);
            }
            else
            {
                // The remembered index is saved first, so turning the checkbox back on can restore
                // the same template.
                settingsWindow.SetLastTemplateIndex(isReview, combo.SelectedIndex);
                settingsWindow._config.SetInt(indexKey, -1);
                SetEditingState(false, focus: false);
            }
            settingsWindow.RefreshTemplatePreview(listKey, combo, textBox, counter);
            UpdateTemplateUsage();
        }
    }
}
