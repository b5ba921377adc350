/*
 * Partial of the settings window that builds labeled value rows, pads option lists so a stored
 * value stays selectable, and refreshes dependent controls when selections, text or checkboxes
 * change. Speech-to-text choices are written back to the config with range limits. On close, a
 * result other than true restores dock visibility, theme and main window colors from the stored
 * config; timers, previews, external page windows and payment checks are then stopped whatever the
 * result. Async button handlers hand off to the save, subscription and Telegram routines.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Melvalin.Avalonia.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow : ProtectedWindow
{
    /// <summary>
    /// Shared static brushes, so every window instance uses the same objects for pending and error
    /// status text.
    /// </summary>
    private static readonly IBrush StatusPendingBrush = new SolidColorBrush(Color.FromRgb(150, 85, 0));
    private static readonly IBrush StatusErrorBrush = new SolidColorBrush(Color.FromRgb(120, 0, 0));
    private static readonly bool IsHideInTaskManagerSettingVisible = false;
    /// <summary>
    /// Picked once when the type initializes: macOS gets four bindings (Command, Option, Control,
    /// Shift) and other systems get three (Shift, Alt, Ctrl).
    /// </summary>
    internal static readonly ModifierProtectionHotkeyBinding[] ModifierProtectionHotkeys = OperatingSystem.IsMacOS()
        ? new[]
        {
            new ModifierProtectionHotkeyBinding("BlockMacCommandKey", "ToggleBlockMacCommandKey", "block_mac_command", "Toggle Command key protection", "Key protection"),
            new ModifierProtectionHotkeyBinding("BlockMacOptionKey", "ToggleBlockMacOptionKey", "block_mac_option", "Toggle Option key protection", "Key protection"),
            new ModifierProtectionHotkeyBinding("BlockMacControlKey", "ToggleBlockMacControlKey", "block_mac_control", "Toggle Control key protection", "Key protection"),
            new ModifierProtectionHotkeyBinding("BlockMacShiftKey", "ToggleBlockMacShiftKey", "block_mac_shift", "Toggle Shift key protection", "Key protection")
        }
        : new[]
        {
            new ModifierProtectionHotkeyBinding("BlockShiftKey", "ToggleBlockShiftKey", "block_shift", "Toggle Shift key protection", "Key protection"),
            new ModifierProtectionHotkeyBinding("BlockAltKey", "ToggleBlockAltKey", "block_alt", "Toggle Alt key protection", "Key protection"),
            new ModifierProtectionHotkeyBinding("BlockCtrlKey", "ToggleBlockCtrlKey", "block_ctrl", "Toggle Ctrl key protection", "Key protection")
        };

    /// <summary>
    /// Builds a three-column row: a fixed 125-wide translated label, a value column that takes the
    /// remaining width and wraps, and an optional Auto-width button. The value TextBlock is
    /// returned through the out parameter so the caller can update it later without searching the
    /// grid.
    /// </summary>
    private static Grid DataActionRow(string label, out TextBlock valueText, string value, Button? button = null)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("125,*,Auto"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 5)
        };

        row.Children.Add(new TextBlock
        {
            Text = T(label),
            Width = 125,
            VerticalAlignment = VerticalAlignment.Center
        });

        valueText = new TextBlock
        {
            Text = value,
            FontFamily = new FontFamily("Consolas"),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(valueText, 1);
        row.Children.Add(valueText);

        if (button != null)
        {
            Grid.SetColumn(button, 2);
            row.Children.Add(button);
        }

        return row;
    }

    /// <summary>
    /// Keeps the current value selectable even when it is not among the known options. With options
    /// A and B, a value of "b" matches case-insensitively and nothing is added, while "C" is
    /// appended as ("C", "C"). A blank value is never appended, and an empty result becomes one
    /// empty option so the combo always has an item.
    /// </summary>
    private static List<Option> EnsureOption(IReadOnlyList<Option> options, string value)
    {
        var list = options.ToList();
        if (!string.IsNullOrWhiteSpace(value) && list.All(o => !string.Equals(o.Value, value, StringComparison.OrdinalIgnoreCase)))
        {
            list.Add(new Option(value, value));
        }

        return list.Count != 0 ? list : new List<Option> { new Option(string.Empty, string.Empty) };
    }

    /// <summary>
    /// Integer version of the same padding: with options 10 and 20, a value of 15 is appended with
    /// the invariant-culture label "15".
    /// </summary>
    private static List<IntOption> EnsureIntOption(IReadOnlyList<IntOption> options, int value)
    {
        var list = options.ToList();
        if (list.All(o => o.Value != value))
        {
            list.Add(new IntOption(value, value.ToString(CultureInfo.InvariantCulture)));
        }

        return list.Count != 0 ? list : new List<IntOption> { new IntOption(0, "0") };
    }

    private void ApplyAudioSourcePreset()
    {
        _config.SetInt("AudioSourceType", 1);
    }
    private void OnSttSettingsChanged(object? sender, SelectionChangedEventArgs e)
    {
        UpdateSpeakerPriorityVisibility();
    }

    private string? UiUserId()
    {
        // Fills the text box with the last login email, or an empty string when none is stored,
        // and returns the same text.
        return UiUserIdTextBox.Text = _config.GetString("LastLoginEmail", string.Empty);
    }

    private void Close_Click(object? sender, EventArgs e)
    {
        // A window closed without an explicit result counts as cancelled, so the restore branch
        // runs.
        Result ??= false;
        if (Result != true)
        {
            // Undoes any live previews by reapplying dock visibility as it was when the window
            // opened, then theme and chrome colors from the stored config.
            MacDockVisibilityPlatform.Apply(_initialShowInTaskBar);
            ApplicationThemeService.ApplyFromConfig(AppState.Config);
            NotifyMainChromeColorsChanged(AppState.Config);
        }

        // These cleanup steps run on every close, whether or not the settings were saved.
        StopKnowledgeStatusTimer();
        DisposeStealthIconPreview();
        RestoreExternalPageWindows();
        StopPaymentStatusCheck(true);
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        CancelAndClose();
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        CancelAndClose();
    }
    private async void SaveButton_Click(object? sender, RoutedEventArgs e)
    {
        await SaveAndCloseAsync();
    }

    private async void OnBuySubscriptionClick(object? sender, RoutedEventArgs e)
    {
        await OnBuySubscriptionAsync();
    }

    private void UpdateAppearanceControls()
    {
        // A null or unchecked knowledge checkbox disables the dependent controls and dims them to
        // half opacity.
        bool enabled = _knowledgeEnabledCheckBox?.IsChecked == true;
        if (_showKnowledgeButtonCheckBox != null)
        {
            _showKnowledgeButtonCheckBox.IsEnabled = enabled;
            _showKnowledgeButtonCheckBox.Opacity = enabled ? 1 : 0.5;
        }

        if (_knowledgeSettingsPanel != null)
        {
            _knowledgeSettingsPanel.IsEnabled = enabled;
            _knowledgeSettingsPanel.Opacity = enabled ? 1 : 0.5;
        }
    }

    private void UpdateKnowledgeUploadButton()
    {
        if (_knowledgeUploadButton != null)
        {
            // Enabled only while no upload is running and at least one request remains, so zero or
            // a negative count disables it.
            _knowledgeUploadButton.IsEnabled = !_knowledgeUploadInProgress && _remainingKnowledgeRequests > 0;
        }
    }

    private void LockKnowledgeUploadButton()
    {
        if (_knowledgeUploadButton != null)
        {
            _knowledgeUploadButton.IsEnabled = false;
        }
    }



    private bool? MigrateQuestionInputLineFromLast()
    {
        _showQuestionInputLineCheckBox.IsChecked = true;
        return true;
    }
    private bool DisableStealthApplyButton()
    {
        return _stealthApplyButton.IsEnabled = false;
    }

    private bool EnableStealthApplyButton()
    {
        return _stealthApplyButton.IsEnabled = true;
    }

    private void OnSttSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // A change of model affects both the model-specific fields and the speaker priority
        // controls.
        UpdateSttModelVisibility();
        UpdateSpeakerPriorityVisibility();
    }

    private void OnSttModeSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        UpdateSttModelVisibility();
    }

    private void OnSttSilenceChanged(object? sender, TextChangedEventArgs e)
    {
        ClampSilenceTextBox();
    }

    private string? PersistSttSettings()
    {
        // Falls back to "MULTI_LANG_STREAM" when the combo is missing or its selection is not an
        // Option.
        var model = (_sttModelCombo?.SelectedItem as Option)?.Value ?? "MULTI_LANG_STREAM";
        _config.SetString("SttModel", model);
        // The mode is stored only for the "MULTI_LANG" model, compared case-insensitively, and
        // defaults to "BY_PERIOD".
        if (string.Equals(model, "MULTI_LANG", StringComparison.OrdinalIgnoreCase))
        {
            _config.SetString("MULTILANG_MODEL_MODE", (_sttModeCombo?.SelectedItem as Option)?.Value ?? "BY_PERIOD");
        }

        // Text that does not parse falls back to the stored period (12 if unset), then clamps to
        // 10 through 30: 45 becomes 30 and 5 becomes 10.
        var period = ParseInt(_sttPeriodTextBox?.Text, _config.GetInt("MULTILANG_MODEL_PERIOD_SEC", 12));
        _config.SetInt("MULTILANG_MODEL_PERIOD_SEC", Math.Clamp(period, 10, 30));
        // Silence only has a floor: 300 becomes 500, and larger values are kept as entered.
        var silence = ParseInt(_sttSilenceTextBox?.Text, _config.GetInt("MULTILANG_MODEL_SILENCE_MSEC", 600));
        _config.SetInt("MULTILANG_MODEL_SILENCE_MSEC", Math.Max(500, silence));
        return null;
    }

    private void OnTelegramTextChanged(object? sender, TextChangedEventArgs e)
    {
        UpdateTelegramControls();
    }

    private async void OnTelegramConnectClick(object? sender, RoutedEventArgs e)
    {
        await ToggleTelegramConnectionAsync();
    }

    private string? ClearTelegramInput()
    {
        return _telegramInputBox.Text = string.Empty;
    }
}
