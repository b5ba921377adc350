using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ChatWindow.Localization;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using Path = Avalonia.Controls.Shapes.Path;

namespace Melvalin.Avalonia.Views
{
    public partial class SettingsWindow : ProtectedWindow
    {
        // Per-key "no background" checkbox: disables the colour text box and swatch while checked.
        // The returned action persists the toggle.
        private Action AttachBackgroundCheckbox(string backgroundKey, CheckBox noBackgroundCheckBox, (TextBox, Border) backgroundText)
        {
            // Unchecked or indeterminate (null) counts as having a background, so the colour
            // controls stay enabled.
            void Refresh()
            {
                // Dimming to 0.4 opacity alongside disabling makes the swatch look inactive, since
                // a Border shows no disabled look of its own.
                var enabled = !(noBackgroundCheckBox.IsChecked ?? false);
                backgroundText.Item1.IsEnabled = enabled;
                backgroundText.Item2.IsEnabled = enabled;
                backgroundText.Item2.Opacity = enabled ? 1d : 0.4d;
            }
            noBackgroundCheckBox.Click += (_, _) => Refresh();
            // Persistence reads the checkbox at save time, not at click time; toggling without
            // saving changes only the UI.
            return () => ChatBackgroundSettings.SetEnabled(_config, backgroundKey,
                !(noBackgroundCheckBox.IsChecked ?? false));
        }

        // One standard colour swatch: click to pick. The returned action persists the value.
        private Action AttachColorSwatch(string key, Border swatch, TextBox textBox)
        {
            // Keep the swatch tracking the text box.
            textBox.TextChanged += (_, _) => swatch.Background = TryBrush(textBox.Text, Brushes.Transparent);

            swatch.PointerPressed += async (_, e) =>
            {
                if (!e.GetCurrentPoint(swatch).Properties.IsLeftButtonPressed)
                {
                    return;
                }

                // Marked handled before the reentrancy check, so an ignored click still does not
                // bubble to parent controls.
                e.Handled = true;
                // Guards against a second system colour dialog while one is open, since the
                // handler awaits and further clicks can arrive meanwhile.
                if (_appearanceColorDialogOpen)
                {
                    return;
                }

                _appearanceColorDialogOpen = true;
                try
                {
                    var result = await SystemColorDialog.TryShowAsync(this, textBox.Text);
                    if (result.Success)
                    {
                        UiSafe.Do(textBox, () => textBox.Text = result.Color);
                    }
                }
                finally
                {
                    // Cleared in finally so a failed or cancelled dialog never leaves the swatch
                    // unable to open again.
                    _appearanceColorDialogOpen = false;
                }
            };

            // Saves the text as typed; the swatch falls back to transparent for text TryBrush
            // cannot parse, but the raw text is still stored.
            return () => _config.SetString(key, textBox.Text);
        }

        private void AddAiModelHotkeyRow(Panel rows, List<HotkeyActionConfig> actions, ComboBox modelCombo, HotkeyActionConfig action, int number, TextBlock hotkeyText, TextBlock statusText)
        {
            var row = new AiModelHotkeyRow(action, number);
            var label = new TextBlock { Text = $"{T("ask_ai_model")} {number}", Width = 112.5, VerticalAlignment = VerticalAlignment.Center };
            var modelText = new TextBlock { Width = 216.5, VerticalAlignment = VerticalAlignment.Center };
            UiSafe.Do(modelText, () => modelText.Text = GetAiModelHotkeyDisplayName(row.Selection));
            UiSafe.Do(hotkeyText, () => hotkeyText.Text = GetHotkeyText(row.Action));
            var deleteButton = new Button
            {
                Width = 68,
                Padding = new Thickness(0),
                Margin = new Thickness(4, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
                Content = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Children =
                {
                    new TextBlock { Text = T("delete"), VerticalAlignment = VerticalAlignment.Center },
                    new Path { Margin = new Thickness(4, 0, 0, 0), Width = 13, Height = 13, Stretch = Stretch.Uniform, Data = Geometry.Parse(CrossIconPathData), Fill = ApplicationThemeService.CreateBrush(ApplicationThemeService.GetPalette(_config.GetString("Theme", "Light")).MutedForeground, "#000000") }
                } }
            };
            deleteButton.Click += (_, _) =>
            {
                // Remember the position before removing, so a failed save can put the action back
                // where it was instead of at the end of the list.
                var removeAt = actions.IndexOf(row.Action);
                actions.Remove(row.Action);
                if (!SaveAiModelHotkeyActions(actions, statusText))
                {
                    // Clamp keeps the insert index in range: if the action was not in the list,
                    // IndexOf gave -1 and the row goes back at the front.
                    actions.Insert(Math.Clamp(removeAt, 0, actions.Count), row.Action);
                    RefreshAiModelHotkeyRows(rows, actions, modelCombo, statusText);
                    return;
                }

                // The model picked in the combo survives the refresh; only when nothing is
                // selected does the deleted row's model and effort become the combo's new
                // selection.
                var selectedModel = modelCombo.SelectedItem as AiModelDto;
                UpdateAiModelHotkeyModelCombo(modelCombo, actions, selectedModel?.TechnicalName ?? row.Selection.AiModel, selectedModel?.ThinkingLevel ?? row.Selection.AiModelEffort);
                RefreshAiModelHotkeyRows(rows, actions, modelCombo, statusText);
                ShowAiModelHotkeyMessage(statusText, "Горячая клавиша удалена", false);
            };

            // Seven columns, of which only 1, 2, 3 and 6 are filled; the empty 24, auto and 84
            // columns act as fixed gaps so rows line up with the header layout.
            var rowPanel = new Grid { ColumnDefinitions = new ColumnDefinitions("24,112.5,216.5,auto,auto,84,68"), Margin = new Thickness(0, 5), HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(label, 1);
            Grid.SetColumn(modelText, 2);
            Grid.SetColumn(hotkeyText, 3);
            Grid.SetColumn(deleteButton, 6);
            rowPanel.Children.Add(label);
            rowPanel.Children.Add(modelText);
            rowPanel.Children.Add(hotkeyText);
            rowPanel.Children.Add(deleteButton);
            ApplyStandardHover(rowPanel);
            rows.Children.Add(rowPanel);
        }

        private async Task ApplyMacStealthAsync()
        {
            if (_stealthAppNameTextBox == null || _stealthApplyButton == null)
            {
                return;
            }

            var appName = _stealthAppNameTextBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(appName))
            {
                await ShowMessageAsync(Tr("attention"), Tr("stealth_error_empty_app_name"));
                return;
            }

            // Disabled during the work so a second click cannot start a parallel bundle creation.
            UiSafe.Do(_stealthApplyButton, () => _stealthApplyButton.IsEnabled = false);
            try
            {
                try
                {
                    var iconPath = string.IsNullOrWhiteSpace(_stealthIconPath) ? null : _stealthIconPath;
                    // Bundle creation runs off the UI thread; the settings are saved only after it
                    // succeeds, and its returned name is what gets stored, which may differ from
                    // the typed one.
                    var result = await Task.Run(() => MacStealthAppBundleService.CreateBundle(appName, iconPath));
                    _config.SetString("MacStealthAppName", result.AppName);
                    // An empty string in config stands for "no custom icon", matching the null
                    // passed to CreateBundle.
                    _config.SetString("MacStealthIconPath", iconPath ?? string.Empty);
                    _config.Save();
                    AppState.Config = _config;
                    await ShowStealthCreatedMessageAsync(result);
                }
                catch (Exception ex)
                {
                    LogHelper.Log("[MacStealth] Apply failed: " + ex.Message, ex);
                    await ShowMessageAsync(Tr("attention"), ex.Message);
                }
            }
            finally
            {
                // Re-enables the button in finally so both success and the caught failure path
                // leave it usable again.
                UiSafe.Do(_stealthApplyButton, () => _stealthApplyButton.IsEnabled = true);
            }
        }

        /// <summary>
        /// Returns true only when Yes or Enter closed the window; No, Escape, the close button or
        /// any other close yields false via GetValueOrDefault.
        /// </summary>
        private async Task<bool> ShowConfirmAsync(string title, string message, bool isDestructive = false)
        {
            var palette = ApplicationThemeService.GetPalette(_config.GetString("Theme", "Light"));
            var yesButton = new Button { Content = Tr("yes"), Width = 80, Height = 26 };
            if (isDestructive)
            {
                // The "logout" style class is how destructive confirmations get their distinct Yes
                // button look.
                yesButton.Classes.Add("logout");
            }
            var noButton = new Button { Content = Tr("no"), Width = 80, Height = 26, Margin = new Thickness(0, 0, 6, 0) };
            var closeButton = new Button
            {
                Width = 36,
                Height = 28,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Content = new Path
                {
                    Data = Geometry.Parse(CrossIconPathData),
                    Width = 13,
                    Height = 13,
                    Stretch = Stretch.Uniform,
                    Fill = ApplicationThemeService.CreateBrush(palette.MutedForeground, "#000000"),
                    IsHitTestVisible = false
                }
            };

            var header = new Grid
            {
                Height = 28,
                Background = ApplicationThemeService.CreateBrush(palette.HeaderBackground, "#000000"),
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            header.Children.Add(new TextBlock
            {
                Text = T(title),
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = ApplicationThemeService.CreateBrush(palette.Foreground, "#000000"),
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            Grid.SetColumn(closeButton, 1);
            header.Children.Add(closeButton);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            buttons.Children.Add(noButton);
            buttons.Children.Add(yesButton);
            Grid.SetRow(buttons, 1);

            var body = new Grid { Margin = new Thickness(14), RowDefinitions = new RowDefinitions("*,Auto") };
            body.Children.Add(new TextBlock
            {
                Text = T(message),
                TextWrapping = TextWrapping.Wrap,
                Foreground = ApplicationThemeService.CreateBrush(palette.Foreground, "#000000"),
                VerticalAlignment = VerticalAlignment.Top
            });
            body.Children.Add(buttons);
            Grid.SetRow(body, 1);

            var root = new Grid { RowDefinitions = new RowDefinitions("28,*") };
            root.Children.Add(header);
            root.Children.Add(body);

            var window = new ProtectedWindow
            {
                Title = T(title),
                Width = 420,
                Height = 170,
                CanResize = false,
                ShowInTaskbar = false,
                Topmost = true,
                WindowDecorations = WindowDecorations.None,
                Background = ApplicationThemeService.CreateBrush(palette.WindowBackground, "#000000"),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new Border
                {
                    BorderBrush = ApplicationThemeService.CreateBrush(ApplicationThemeService.GetConfiguredBorderColor(_config, palette), "#000000"),
                    BorderThickness = new Thickness(1),
                    Background = ApplicationThemeService.CreateBrush(palette.WindowBackground, "#000000"),
                    Child = root
                }
            };
            // Applied after the whole tree is built so every text block in the dialog is covered.
            TranslationManager.ApplyTranslations(window);

            yesButton.Click += (_, _) => window.Close(true);
            noButton.Click += (_, _) => window.Close(false);
            closeButton.Click += (_, _) => window.Close(false);
            // The window has no system decorations, so the custom header provides dragging; clicks
            // on buttons are excluded so the close button still works.
            header.PointerPressed += (_, e) =>
            {
                if (e.GetCurrentPoint(window).Properties.IsLeftButtonPressed && e.Source is not Button && e.Source is not TextBox)
                {
                    window.BeginMoveDrag(e);
                }
            };
            window.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    window.Close(true);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Escape)
                {
                    window.Close(false);
                    e.Handled = true;
                }
            };
            // Activated on open so Enter and Escape reach this topmost dialog's KeyDown handler
            // without an extra click.
            window.Opened += (_, _) => window.Activate();

            var result = await window.ShowDialog<bool?>(this);
            return result.GetValueOrDefault();
        }

        private async Task ToggleTelegramConnectionAsync()
        {
            if (_telegramConnectButton == null || _telegramInputBox == null)
            {
                return;
            }

            _telegramConnectButton.IsEnabled = false;
            // Pressing the button while the box still shows the approved username means
            // disconnect; any other text is treated as a new connect request.
            if (_serverTelegramApproved && string.Equals(_telegramInputBox.Text, _serverTelegram, StringComparison.OrdinalIgnoreCase))
            {
                if (await _telegramApiClient.DisconnectAsync(AppState.UserId))
                {
                    _serverTelegramApproved = false;
                    _serverTelegram = string.Empty;
                    UiSafe.Do(_telegramInputBox, () => _telegramInputBox.Text = string.Empty);
                }
                else
                {
                    await ShowMessageAsync("Telegram", Tr("telegram_disconnect_failed"));
                }
                // Controls are refreshed on both outcomes, which is also what turns the button
                // back on after it was disabled above.
                UpdateTelegramControls();
                return;
            }

            var username = _telegramInputBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(username))
            {
                await ShowMessageAsync("Telegram", Tr("telegram_enter_username"));
            }
            else if (await _telegramApiClient.ConnectAsync(AppState.UserId, username))
            {
                _serverTelegramApproved = true;
                _serverTelegram = username;
            }
            else
            {
                await ShowMessageAsync("Telegram", Tr("telegram_activation_failed"));
                // Only a failed activation starts the cooldown; an empty username just prompts the
                // user without one.
                StartTelegramCooldown();
            }
            // Runs on every connect branch so the button disabled earlier is restored by the
            // control update.
            UpdateTelegramControls();
        }
    }
}
