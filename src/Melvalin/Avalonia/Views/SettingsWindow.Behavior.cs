/*
 * Builds the settings window's hotkey editors and its knowledge-upload section. Each hotkey
 * TextBox captures a key or mouse gesture into a shared HotkeyActionConfig and rejects gestures
 * already bound to another action in the same list. It copies the result to every other box
 * registered under that action's Id and raises HotkeysChanged. The knowledge checkboxes write to
 * config as soon as they change. ReloadKnowledgeStateAsync fetches the remaining request count,
 * the upload status and the file list at the same time. It then refreshes the status text, the
 * file list and the upload button, and starts polling while an upload is in progress.
 */
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow
{
    /// <summary>
    /// Key presses become action.Gesture and pointer presses become action.MouseGesture, and each
    /// capture clears the other field. Handlers use the tunnel phase with handledEventsToo, so they
    /// run before bubbling handlers and even when an earlier handler has marked the event handled.
    /// </summary>
    private TextBox CreateHotkeyTextBox(HotkeyActionConfig action, IReadOnlyList<HotkeyActionConfig> actions, double width = HotkeyGestureTextBoxWidth, double height = 24, bool showWatermark = true)
    {
        var gestureText = new TextBox { Text = GetHotkeyText(action), Width = width, Height = height, TextAlignment = global::Avalonia.Media.TextAlignment.Center };
        if (showWatermark)
            UiSafe.Do(gestureText, () => gestureText.Watermark = Tr("hotkeys_toggle_hotkey_short"));
        RegisterHotkeyTextBox(action, gestureText);

        gestureText.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // Backspace and Delete clear both bindings instead of being captured as a gesture.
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
            // An empty formatted gesture leaves the event unhandled, so the key falls through to
            // the TextBox's normal handling.
            if (string.IsNullOrWhiteSpace(gesture))
            {
                return;
            }

            // On a conflict the box reverts to the action's current text and the config is left
            // unchanged.
            if (TryFindDuplicateHotkey(actions, action, gesture, out var duplicateAction))
            {
                ShowHotkeyDuplicateMessage(gesture, duplicateAction!);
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
        }, RoutingStrategies.Tunnel, handledEventsToo: true);

        gestureText.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            // Pointer gestures are formatted relative to this TextBox.
            var gesture = HotkeyGestureFormatter.Format(e, gestureText);
            if (string.IsNullOrWhiteSpace(gesture))
            {
                return;
            }

            if (TryFindDuplicateHotkey(actions, action, gesture, out var duplicateAction))
            {
                ShowHotkeyDuplicateMessage(gesture, duplicateAction!);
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
        }, RoutingStrategies.Tunnel, handledEventsToo: true);

        // Commits text typed by hand when focus leaves; blank text clears both bindings.
        gestureText.LostFocus += (_, _) =>
        {
            var gesture = (gestureText.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(gesture))
            {
                action.Gesture = string.Empty;
                action.MouseGesture = string.Empty;
                UiSafe.Do(gestureText, () => gestureText.Text = string.Empty);
                SyncHotkeyTextBoxes(action, gestureText);
                NotifyHotkeysChanged(actions);
                return;
            }

            // If the text is just the current mouse binding, nothing changed. Without this return
            // it would be re-saved as a keyboard gesture. Example: MouseGesture "XButton1",
            // Gesture empty, text "xbutton1" returns here.
            if (string.Equals(gesture, action.MouseGesture, StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(action.Gesture))
            {
                return;
            }

            if (TryFindDuplicateHotkey(actions, action, gesture, out var duplicateAction))
            {
                ShowHotkeyDuplicateMessage(gesture, duplicateAction!);
                RestoreHotkeyTextBox(gestureText, action);
                return;
            }

            // Any other typed text is stored as the keyboard gesture, replacing a mouse binding.
            action.Gesture = gesture;
            if (!string.IsNullOrWhiteSpace(gesture))
                action.MouseGesture = string.Empty;
            SyncHotkeyTextBoxes(action, gestureText);
            NotifyHotkeysChanged(actions);
        };

        return gestureText;
    }

    /// <summary>
    /// Actions with a blank Id are never registered, so their boxes are not synced. One Id can own
    /// several boxes.
    /// </summary>
    private void RegisterHotkeyTextBox(HotkeyActionConfig action, TextBox textBox)
    {
        if (string.IsNullOrWhiteSpace(action.Id))
            return;

        if (!_hotkeyTextBoxes.TryGetValue(action.Id, out var textBoxes))
        {
            textBoxes = [];
            _hotkeyTextBoxes[action.Id] = textBoxes;
        }

        textBoxes.Add(textBox);
    }

    /// <summary>
    /// Copies the action's current text to every other box for the same Id; the source box already
    /// shows it. The flag blocks re-entrant syncing while Text is being set, and it is reset in
    /// finally so an exception cannot leave syncing switched off.
    /// </summary>
    private void SyncHotkeyTextBoxes(HotkeyActionConfig action, TextBox source)
    {
        if (_syncingHotkeyTextBoxes || string.IsNullOrWhiteSpace(action.Id))
            return;

        if (!_hotkeyTextBoxes.TryGetValue(action.Id, out var textBoxes))
            return;

        var text = GetHotkeyText(action);
        _syncingHotkeyTextBoxes = true;
        try
        {
            foreach (var textBox in textBoxes)
            {
                if (!ReferenceEquals(textBox, source))
                    UiSafe.Do(textBox, () => textBox.Text = text);
            }
        }
        finally
        {
            _syncingHotkeyTextBoxes = false;
        }
    }

    private void NotifyHotkeysChanged(IReadOnlyList<HotkeyActionConfig> actions)
    {
        HotkeysChanged?.Invoke(actions);
    }

    /// <summary>
    /// Shows the conflict in UiUserIdTextBox in dark red, replacing that box's text.
    /// </summary>
    private void ShowHotkeyDuplicateMessage(string gesture, HotkeyActionConfig existingAction)
    {
        var message = FormatHotkeyDuplicateMessage(gesture, existingAction);
        UiSafe.Do(UiUserIdTextBox, () =>
        {
            UiUserIdTextBox.Text = message;
            UiUserIdTextBox.Foreground = Brushes.DarkRed;
        });
    }

    private static string FormatHotkeyDuplicateMessage(string gesture, HotkeyActionConfig existingAction)
    {
        return Tf("hotkeys_duplicate_hotkey", gesture, GetHotkeyDisplayName(existingAction));
    }

    private static void RestoreHotkeyTextBox(TextBox textBox, HotkeyActionConfig action)
    {
        UiSafe.Do(textBox, () => textBox.Text = GetHotkeyText(action));
    }

    /// <summary>
    /// The keyboard gesture wins; the mouse gesture is shown only when Gesture is blank.
    /// </summary>
    private static string GetHotkeyText(HotkeyActionConfig action)
    {
        return string.IsNullOrWhiteSpace(action.Gesture) ? action.MouseGesture : action.Gesture;
    }

    /// <summary>
    /// Compares normalized text against every action except currentAction (checked by reference)
    /// and returns the first match in list order.
    /// </summary>
    private static bool TryFindDuplicateHotkey(IEnumerable<HotkeyActionConfig> actions, HotkeyActionConfig currentAction, string gesture, out HotkeyActionConfig? duplicateAction)
    {
        var normalized = NormalizeHotkeyText(gesture);
        duplicateAction = actions.FirstOrDefault(action =>
            !ReferenceEquals(action, currentAction)
            && GetHotkeyValues(action).Any(value => NormalizeHotkeyText(value) == normalized));
        return duplicateAction != null;
    }

    /// <summary>
    /// Scans the whole list for the first pair of equal normalized values. The pair can come from
    /// one action whose Gesture and MouseGesture match. Returns the earlier entry's original text
    /// and both actions, or null when every value is distinct.
    /// </summary>
    private static (string Hotkey, HotkeyActionConfig FirstAction, HotkeyActionConfig SecondAction)? FindDuplicateHotkey(IEnumerable<HotkeyActionConfig> actions)
    {
        var seen = new Dictionary<string, (string Hotkey, HotkeyActionConfig Action)>(StringComparer.OrdinalIgnoreCase);
        foreach (var action in actions)
        {
            foreach (var gesture in GetHotkeyValues(action))
            {
                var normalized = NormalizeHotkeyText(gesture);
                if (seen.TryGetValue(normalized, out var previous))
                {
                    return (previous.Hotkey, previous.Action, action);
                }

                seen[normalized] = (gesture, action);
            }
        }

        return null;
    }

    /// <summary>
    /// Yields zero, one or two trimmed values, keyboard gesture first.
    /// </summary>
    private static IEnumerable<string> GetHotkeyValues(HotkeyActionConfig action)
    {
        if (!string.IsNullOrWhiteSpace(action.Gesture))
            yield return action.Gesture.Trim();

        if (!string.IsNullOrWhiteSpace(action.MouseGesture))
            yield return action.MouseGesture.Trim();
    }

    /// <summary>
    /// Splits on '+', trims parts, drops empty ones, rejoins and uppercases. Example: " ctrl++ a "
    /// becomes "CTRL+A".
    /// </summary>
    private static string NormalizeHotkeyText(string value)
    {
        return string.Join("+", value.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .ToUpperInvariant();
    }

    /// <summary>
    /// Two-column header built like HotkeyHeader, but the gesture title wraps and both texts are
    /// set through UiSafe.
    /// </summary>
    private static Grid ModifierProtectionHotkeyHeader()
    {
        var header = new Grid
        {
            Margin = new Thickness(0, 0, 0, 4),
            ColumnDefinitions = new ColumnDefinitions(HotkeyGridColumnDefinitions)
        };
        var action = new TextBlock { FontWeight = FontWeight.Bold };
        UiSafe.Do(action, () => action.Text = Tr("hotkeys_action"));
        header.Children.Add(action);
        var gesture = new TextBlock { FontWeight = FontWeight.Bold, TextAlignment = global::Avalonia.Media.TextAlignment.Center, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap };
        UiSafe.Do(gesture, () => gesture.Text = Tr("hotkeys_toggle_hotkey"));
        Grid.SetColumn(gesture, 1);
        header.Children.Add(gesture);
        return header;
    }

    private static Grid HotkeyHeader()
    {
        var header = new Grid
        {
            Margin = new Thickness(0, 0, 0, 4),
            ColumnDefinitions = new ColumnDefinitions(HotkeyGridColumnDefinitions)
        };

        header.Children.Add(new TextBlock { Text = Tr("hotkeys_action"), FontWeight = FontWeight.Bold });
        var gesture = new TextBlock { Text = Tr("hotkeys_hotkey"), FontWeight = FontWeight.Bold, TextAlignment = global::Avalonia.Media.TextAlignment.Center };
        Grid.SetColumn(gesture, 1);
        header.Children.Add(gesture);

        return header;
    }

    /// <summary>
    /// If Tr returns the key itself (case-insensitive), the result is treated as untranslated and
    /// the action's DisplayName is passed through T instead.
    /// </summary>
    private static string GetHotkeyDisplayName(HotkeyActionConfig action)
    {
        var translationKey = ConvertHotkeyIdToTranslationKey(action.Id);
        var localized = Tr(translationKey);
        return !string.Equals(localized, translationKey, StringComparison.OrdinalIgnoreCase) ? localized : T(action.DisplayName);
    }

    /// <summary>
    /// Lowercases the Id, inserts '_' before each uppercase letter after the first character, and
    /// adds the "hotkey_" prefix. Example: "ToggleOverlay" becomes "hotkey_toggle_overlay" and
    /// "OCRScan" becomes "hotkey_o_c_r_scan". A null or empty Id gives just "hotkey_".
    /// </summary>
    private static string ConvertHotkeyIdToTranslationKey(string? id)
    {
        if (string.IsNullOrEmpty(id))
            return "hotkey_";

        var result = new StringBuilder("hotkey_");
        for (int i = 0; i < id.Length; i++)
        {
            char c = id[i];
            if (char.IsUpper(c) && i > 0)
                result.Append('_');
            result.Append(char.ToLowerInvariant(c));
        }
        return result.ToString();
    }

    /// <summary>
    /// Creates and assigns the knowledge fields. They stay null until this runs, which is why later
    /// methods check them for null. The file list sits in a fixed 300-pixel scroll viewer that
    /// scrolls only vertically.
    /// </summary>
    private Control BuildKnowledgePanel()
    {
        var root = Vertical();

        var knowledgeGroup = Vertical();
        _knowledgeEnabledCheckBox = AddCheckBox(knowledgeGroup, "KnowledgeEnabled", Tr("knowledge_enable"), false);
        _knowledgeEnabledCheckBox.Margin = new Thickness(0, 10, 0, 10);
        // Toggling this box saves both checkbox states, not only its own.
        _knowledgeEnabledCheckBox.IsCheckedChanged += (_, _) =>
        {
            UpdateKnowledgeSettingsState();
            SaveKnowledgeSettingsImmediately();
        };

        var warningText = new TextBlock
        {
            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
            Foreground = Brushes.DarkOrange,
            FontSize = 14,
            FontStyle = global::Avalonia.Media.FontStyle.Italic,
            Margin = new Thickness(20, 0, 0, 10)
        };
        UiSafe.Do(warningText, () => warningText.Text = Tr("knowledge_warning"));
        knowledgeGroup.Children.Add(warningText);

        _showKnowledgeButtonCheckBox = AddCheckBox(knowledgeGroup, "ShowKnowledgeButton", Tr("knowledge_show_button"), false);
        _showKnowledgeButtonCheckBox.Margin = new Thickness(20, 0, 0, 10);
        UiSafe.Do(_showKnowledgeButtonCheckBox, () => _showKnowledgeButtonCheckBox.Content = Tr("knowledge_show_button"));
        _showKnowledgeButtonCheckBox.IsCheckedChanged += (_, _) => SaveKnowledgeSettingsImmediately();
        root.Children.Add(Frame(knowledgeGroup));

        _knowledgeSettingsPanel = Vertical(0);

        _knowledgeUploadButton = new Button
        {
            Content = Tr("knowledge_upload_button"),
            Width = 120,
            Height = 30,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 10)
        };
        _knowledgeUploadButton.Click += async (_, _) => await ChooseKnowledgeFileAsync();

        _knowledgeStatusText = new TextBlock
        {
            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
            Foreground = Brushes.Gray,
            Margin = new Thickness(0, 0, 0, 10)
        };

        // Hidden at first; RenderKnowledgeFiles shows it only when the total size is positive.
        _knowledgeTotalSizeText = new TextBlock
        {
            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
            Foreground = Brushes.Gray,
            Margin = new Thickness(0, 0, 0, 10),
            IsVisible = false
        };

        _knowledgeFilesPanel = Vertical(0);

        _knowledgeSettingsPanel.Children.Add(Frame(
            SectionTitle(Tr("knowledge_upload_group")),
            _knowledgeUploadButton,
            _knowledgeStatusText,
            _knowledgeTotalSizeText,
            new ScrollViewer
            {
                Height = 300,
                VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                Margin = new Thickness(0, 0, 0, 5),
                Content = _knowledgeFilesPanel
            }));

        root.Children.Add(_knowledgeSettingsPanel);

        UpdateKnowledgeSettingsState();
        return root;
    }

    private void UpdateKnowledgeSettingsState()
    {
        UiSafe.Do(this, () =>
        {
        });
    }

    /// <summary>
    /// A null (indeterminate) check state is stored as false. The runtime config is reloaded only
    /// after Save.
    /// </summary>
    private void SaveKnowledgeSettingsImmediately()
    {
        _config.SetBool("KnowledgeEnabled", _knowledgeEnabledCheckBox?.IsChecked == true);
        _config.SetBool("ShowKnowledgeButton", _showKnowledgeButtonCheckBox?.IsChecked == true);
        _config.Save();
        AppState.ReloadRuntimeConfig();
    }

    private async Task InitializeKnowledgePanelAsync()
    {
        await ReloadKnowledgeStateAsync();
    }

    private async Task ReloadKnowledgeStateAsync()
    {
        // All three requests start before any await, so they run concurrently. If any one faults,
        // WhenAll throws and none of the state below is updated.
        var remainingTask = _knowledgeApiService.GetRemainingRequestsAsync(AppState.UserId);
        var statusTask = _knowledgeApiService.GetStatusAsync(AppState.UserId);
        var filesTask = _knowledgeApiService.GetFilesAsync(AppState.UserId);

        await Task.WhenAll(remainingTask, statusTask, filesTask);

        // These awaits only read results of tasks that have already completed.
        var remaining = await remainingTask;
        // A null count becomes 0, which disables the upload button.
        _remainingKnowledgeRequests = remaining ?? 0;

        var status = await statusTask;
        var files = await filesTask;

        _knowledgeUploadInProgress = string.Equals(status?.Status, "IN_PROGRESS", StringComparison.OrdinalIgnoreCase);

        UiSafe.Do(this, () =>
        {
            ShowKnowledgeUploadStatus(status);
            UpdateKnowledgeFilesList(files);
            UpdateKnowledgeUploadButtonState();
        });

        // While an upload is in progress, starts the timer and runs one status check right away
        // without awaiting it. That task's exceptions are not observed here.
        if (string.Equals(status?.Status, "IN_PROGRESS", StringComparison.OrdinalIgnoreCase))
        {
            StartKnowledgeStatusTimer();
            _ = CheckKnowledgeStatusAsync();
        }
    }

    private async Task CheckKnowledgeRemainingRequestsAsync()
    {
        var result = await _knowledgeApiService.GetRemainingRequestsAsync(AppState.UserId);
        // A null result keeps the previous count rather than resetting it to zero as
        // ReloadKnowledgeStateAsync does.
        _remainingKnowledgeRequests = result ?? _remainingKnowledgeRequests;
        UpdateKnowledgeUploadButtonState();
    }

    private void ApplyKnowledgeStatus(KnowledgeStatusResponse? status)
    {
        // Does nothing until BuildKnowledgePanel has created the status text.
        if (_knowledgeStatusText == null)
        {
            return;
        }

        UiSafe.Do(_knowledgeStatusText, () =>
        {
            _knowledgeStatusText.Text = KnowledgeFilesService.FormatKnowledgeStatus(status);
        });
    }

    private async Task LoadKnowledgeFilesAsync()
    {
        var response = await _knowledgeApiService.GetFilesAsync(AppState.UserId);
        UpdateKnowledgeFilesList(response);
    }

    private void RenderKnowledgeFiles(KnowledgeFilesResponse? response)
    {
        if (_knowledgeFilesPanel == null || _knowledgeTotalSizeText == null)
        {
            return;
        }

        // Clears the panel, lets KnowledgeFilesService refill it and report the total size, then
        // shows the size text only when the total is above 0.
        UiSafe.Do(_knowledgeFilesPanel, () =>
        {
            _knowledgeFilesPanel.Children.Clear();
            var totalSize = KnowledgeFilesService.ReplaceKnowledgeFiles(_knowledgeFilesPanel.Children, response);
            _knowledgeTotalSizeText.Text = KnowledgeFilesService.FormatTotalSize(totalSize);
            _knowledgeTotalSizeText.IsVisible = totalSize > 0;
        });
    }

    private void UpdateKnowledgeUploadButtonState()
    {
        UiSafe.Do(_knowledgeUploadButton, () =>
        {
            if (_knowledgeUploadButton != null)
            {
                // Enabled only when no upload is in progress and at least one request remains.
                // Example: a remaining count of 0 keeps the button disabled.
                _knowledgeUploadButton.IsEnabled = !_knowledgeUploadInProgress && _remainingKnowledgeRequests > 0;
            }
        });
    }

    /// <summary>
    /// Priority is the server's error text, then a generic processing error when there is no status
    /// code (including a null response), then a message with the status code.
    /// </summary>
    private string GetKnowledgeUploadErrorMessage(KnowledgeUploadResponse? response)
    {
        if (!string.IsNullOrWhiteSpace(response?.Error))
            return response.Error;
        if (response?.StatusCode == null)
            return Tr("knowledge_processing_error");
        return Tf("knowledge_server_error_status", response.StatusCode);
    }
}
