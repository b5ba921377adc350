/*
 * Builds the Telegram, teleprompter and templates panels of the settings window, plus the small
 * layout helpers that every panel shares. The Telegram controls are stored in fields so that
 * `UpdateTelegramControls` can work out the approval icon, button text and enabled state from
 * three inputs: the typed username, the server's stored username and approval, and a countdown
 * driven by a `DispatcherTimer`. Each teleprompter setting change is written to `_config` at once,
 * after the teleprompter window bounds are copied from the saved config. Changes then refresh a
 * live preview. `Register` collects deferred save actions into `_saveActions`.
 */
using System.Collections.Frozen;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow
{
    /// <summary>
    /// Lays out the Telegram section: the send checkbox, a hint, the send-mode combo (defaulting to
    /// WHEN_HIDDEN), and a row with the username box, approval icon and connect button.
    /// </summary>
    private Control BuildTelegramPanel()
    {
        var panel = Section("Telegram");
        AddCheckBox(panel, "SendAnswersToTelegram", "Слать ответы в Telegram", false);
        panel.Children.Add(Hint("Найдите в Telegram бота MelvalinBot и нажмите Start, после этого введите свой username ниже и нажмите «Подключить»", 20));
        AddCombo(panel, "SendAnswersToTelegramMode", "Режим отправки:", new[]
        {
            new Option("ALWAYS", "Всегда"),
            new Option("WHEN_HIDDEN", "Слать только когда окно скрыто")
        }, "WHEN_HIDDEN", HotkeyGestureTextBoxWidth, 260, false, false);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        row.Children.Add(Label("Telegram:", 70));
        // The three controls are assigned to fields inline, because `UpdateTelegramControls` does
        // nothing until all three fields are non-null.
        row.Children.Add(_telegramInputBox = new TextBox { Width = 180 });
        row.Children.Add(_telegramApprovalIcon = new TextBlock { Text = "✖", Width = 28, TextAlignment = TextAlignment.Center, Foreground = Brushes.Red });
        row.Children.Add(_telegramConnectButton = new Button { Content = "Подключить", Width = 160, Height = 26, Margin = new Thickness(5, 0, 0, 0) });
        panel.Children.Add(row);
        // Any edit re-evaluates approval, so typing a name that differs from the server's approved
        // one turns the icon red and enables connecting again.
        _telegramInputBox.TextChanged += (_, _) => UpdateTelegramControls();
        _telegramConnectButton.Click += async (_, _) => await ToggleTelegramConnectionAsync();
        // Must come after every child is added: it moves everything below the title into one
        // frame, and children added later would sit outside it.
        WrapContentInFrame(panel);
        return panel;
    }

    /// <summary>
    /// Loads the server-side Telegram username and approval once per window. The flag is set before
    /// the await, so a second call made while the first is still waiting also returns at once.
    /// </summary>
    private async Task InitializeTelegramPanelAsync()
    {
        if (_telegramInitialized)
        {
            return;
        }
        _telegramInitialized = true;
        try
        {
            var (telegram, approved) = await _telegramApiClient.GetTelegramAsync(AppState.UserId);
            _serverTelegram = telegram;
            _serverTelegramApproved = approved;
            UiSafe.Do(this, () =>
            {
                if (_telegramInputBox != null)
                {
                    _telegramInputBox.Text = telegram;
                }
                UpdateTelegramControls();
            });
        }
        catch
        {
            UpdateTelegramControls();
        }
    }

    /// <summary>
    /// Approval requires both that the server reports approval and that the box text matches the
    /// server username, ignoring case. For example, server "Alice" matches typed "alice", but
    /// "alice2" shows ✖. The button reads disconnect when approved. Otherwise it reads
    /// retry-with-seconds while the cooldown is above zero, or connect when it is zero.
    /// </summary>
    private void UpdateTelegramControls()
    {
        UiSafe.Do(this, () =>
        {
            if (_telegramInputBox == null || _telegramConnectButton == null || _telegramApprovalIcon == null)
            {
                return;
            }
            var telegram = _telegramInputBox.Text;
            var approved = _serverTelegramApproved && string.Equals(telegram, _serverTelegram, StringComparison.OrdinalIgnoreCase);
            _telegramApprovalIcon.Text = approved ? "✓" : "✖";
            _telegramApprovalIcon.Foreground = approved ? Brushes.Green : Brushes.Red;
            _telegramConnectButton.Content = approved
                ? Tr("telegram_disconnect")
                : (_telegramCooldownSeconds > 0 ? Tf("telegram_connect_retry", _telegramCooldownSeconds) : Tr("telegram_connect"));
            // Disconnecting stays possible during a cooldown, because an approved state enables
            // the button regardless of the counter.
            _telegramConnectButton.IsEnabled = (_telegramCooldownSeconds == 0) || approved;
            // The username is locked while approved, so it cannot drift from the server value
            // without disconnecting first.
            _telegramInputBox.IsEnabled = !approved;
        });
    }

    /// <summary>
    /// Restarts a 30-second countdown. The previous timer is stopped first; otherwise two running
    /// timers would each subtract a second per tick.
    /// </summary>
    private void StartTelegramCooldown()
    {
        _telegramCooldownSeconds = 30;
        _telegramCooldownTimer?.Stop();
        _telegramCooldownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _telegramCooldownTimer.Tick += (_, _) =>
        {
            // Clamped at zero. From 30, the counter reaches 0 on the thirtieth tick, which stops
            // the timer and re-enables connecting.
            _telegramCooldownSeconds = Math.Max(0, _telegramCooldownSeconds - 1);
            if (_telegramCooldownSeconds == 0)
            {
                _telegramCooldownTimer?.Stop();
            }
            UpdateTelegramControls();
        };
        _telegramCooldownTimer.Start();
    }

    /// <summary>
    /// Builds the teleprompter section. The enable checkbox and the inner settings panel are kept
    /// in fields for `UpdateTeleprompterEnabled`.
    /// </summary>
    private Control BuildTeleprompterPanel()
    {
        var panel = Section(Tr("nav_teleprompter"));
        var enableCheckBox = _teleprompterEnabledCheckBox = AddCheckBox(panel, "TelePrompterEnabled", Tr("teleprompter_enable"), false);
        var settingsPanel = _teleprompterSettingsPanel = Vertical();
        panel.Children.Add(settingsPanel);
        var showButton = new Button { Content = Tr("show_teleprompter"), Height = 26, Margin = new Thickness(0, 0, 0, 6), HorizontalAlignment = HorizontalAlignment.Left };
        var showHint = Hint(Tr("teleprompter_resize_hint"));
        showHint.Foreground = Brushes.Green;
        showHint.IsVisible = false;
        // Two separate handlers on the same click: one opens the preview, the other reveals the
        // green resize hint, which stays visible afterwards.
        showButton.Click += delegate { ShowTeleprompterPreview(); };
        showButton.Click += delegate { showHint.IsVisible = true; };
        settingsPanel.Children.Add(showButton);
        settingsPanel.Children.Add(showHint);
        var hideCodeCheckBox = AddCheckBox(settingsPanel, "TelePrompterHideCode", Tr("hide_code_in_teleprompter"), false);
        var opacitySlider = AddSlider(settingsPanel, "TelePrompterWindowOpacity", Tr("teleprompter_transparency"), 0.7, 0.1, 1.0, 0.05, false, false, false, HotkeyGestureTextBoxWidth, 220, 56, 8, 0, false);
        var fontSizeSlider = AddSlider(settingsPanel, "TelePrompterFontSize", Tr("teleprompter_font_size"), 32, 8, 64, 1, false, true, false, HotkeyGestureTextBoxWidth, 220, 56, 8, 0, false);
        var speedSlider = AddSlider(settingsPanel, "TelePrompterScrollSpeed", Tr("teleprompter_speed"), 70, 10, 200, 5, false, true, false, HotkeyGestureTextBoxWidth, 220, 56, 8, 0, false);
        var initialPauseSlider = AddSlider(settingsPanel, "TelePrompterInitialPause", Tr("teleprompter_initial_pause"), 3, 1, 10, 0.5, false, false, false, HotkeyGestureTextBoxWidth, 220, 56, 8, 0, false);
        settingsPanel.Children.Add(Hint(Tr("teleprompter_mouse_hover_hint")));
        settingsPanel.Children.Add(Hint(Tr("teleprompter_mouse_wheel_hint")));
        // The hide-code checkbox and each slider save immediately instead of waiting for a
        // window-wide save. Every slider also re-shows the preview so the change is visible at
        // once.
        enableCheckBox.IsCheckedChanged += (_, _) => UpdateTeleprompterEnabled();
        hideCodeCheckBox.IsCheckedChanged += (_, _) => SaveTeleprompterBool("TelePrompterHideCode", hideCodeCheckBox.IsChecked == true);
        opacitySlider.ValueChanged += delegate { SaveTeleprompterDouble("TelePrompterWindowOpacity", opacitySlider.Value); ShowTeleprompterPreview(); };
        // Font size and speed are rounded to whole numbers before saving, so a slider value of
        // 32.4 is stored as 32.
        fontSizeSlider.ValueChanged += delegate { SaveTeleprompterInt("TelePrompterFontSize", (int) Math.Round(fontSizeSlider.Value)); ShowTeleprompterPreview(); };
        speedSlider.ValueChanged += delegate { SaveTeleprompterInt("TelePrompterScrollSpeed", (int) Math.Round(speedSlider.Value)); ShowTeleprompterPreview(); };
        initialPauseSlider.ValueChanged += delegate { SaveTeleprompterDouble("TelePrompterInitialPause", initialPauseSlider.Value); ShowTeleprompterPreview(); };
        // Called once at build time so the settings panel's initial state matches the loaded
        // checkbox value, not just later toggles.
        UpdateTeleprompterEnabled();
        WrapContentInFrame(panel);
        return panel;
    }

    /// <summary>
    /// Forces the teleprompter on with fixed sample text, keeps it open when the user clicks
    /// elsewhere, and turns on repeat mode so the preview keeps scrolling while settings are
    /// adjusted.
    /// </summary>
    private void ShowTeleprompterPreview()
    {
        TeleprompterManager.Disabled = false;
        TeleprompterManager.UpdateText(GetTeleprompterPreviewText(), false, false, true);
        TeleprompterManager.SetCloseOnOutsideClick(false);
        TeleprompterManager.SetRepeatMode(true);
    }

    /// <summary>
    /// The three typed save helpers follow the same order: sync window bounds, set the value, write
    /// `_config` to disk, then publish it as `AppState.Config`.
    /// </summary>
    private void SaveTeleprompterBool(string key, bool value)
    {
        SyncTeleprompterWindowBounds();
        _config.SetBool(key, value);
        _config.Save();
        AppState.Config = _config;
    }

    private void SaveTeleprompterInt(string key, int value)
    {
        SyncTeleprompterWindowBounds();
        _config.SetInt(key, value);
        _config.Save();
        AppState.Config = _config;
    }

    private void SaveTeleprompterDouble(string key, double value)
    {
        SyncTeleprompterWindowBounds();
        _config.SetDouble(key, value);
        _config.Save();
        AppState.Config = _config;
    }

    /// <summary>
    /// First asks the teleprompter to persist its current bounds, then copies them from disk into
    /// `_config`. The following `_config.Save` therefore writes those bounds rather than older
    /// in-memory ones.
    /// </summary>
    private void SyncTeleprompterWindowBounds()
    {
        TeleprompterManager.SaveBounds();
        SyncTeleprompterWindowBoundsFromSavedConfig();
    }

    /// <summary>
    /// Only the four bounds keys are copied. When a key is absent the defaults are a 390×310 size
    /// and -1 for left and top.
    /// </summary>
    private void SyncTeleprompterWindowBoundsFromSavedConfig()
    {
        var savedConfig = JsonConfigStore.Load();
        _config.SetInt("TelePrompterWindowWidth", savedConfig.GetInt("TelePrompterWindowWidth", 390));
        _config.SetInt("TelePrompterWindowHeight", savedConfig.GetInt("TelePrompterWindowHeight", 310));
        _config.SetDouble("TelePrompterWindowLeft", savedConfig.GetDouble("TelePrompterWindowLeft", -1));
        _config.SetDouble("TelePrompterWindowTop", savedConfig.GetDouble("TelePrompterWindowTop", -1));
    }

    /// <summary>
    /// Static sample question and answer shown in the preview so size, font and speed can be judged
    /// on realistic text.
    /// </summary>
    private static string GetTeleprompterPreviewText()
    {
        return "Настройте размеры телесуфлёра, позицию окна, а также другие параметры.\n" +
               "Позицию можно будет менять во время сессии.\n\n" +
               "Пример вопроса-ответа:\n" +
               "Как бы вы определили ключевые показатели эффективности (KPI) для нового веб-приложения, и какие методы анализа данных применили бы для их мониторинга и оптимизации?\n\n" +
               "Для определения KPI я начинаю с постановки целей бизнеса и задач приложения. Если цель - увеличение числа активных пользователей, важными KPI будут DAU/MAU, retention rate, среднее время сессии и воронка конверсии по основным действиям.\n\n" +
               "Для мониторинга я настрою автоматический сбор данных через системы аналитики, а для оптимизации буду использовать когортный анализ, A/B-тестирование, сегментацию пользователей и регулярный поиск узких мест в воронке.";
    }

    /// <summary>
    /// Hosts the templates editor control, passing the config and this window. Unlike the other
    /// panels, its content is not wrapped in a frame.
    /// </summary>
    private Control BuildTemplatesPanel()
    {
        var panel = Section("Шаблоны");
        panel.Children.Add(Hint(Tr("templates_settings_hint")));
        panel.Children.Add(new AssistantTemplatesSettingsControl(_config, this));
        return panel;
    }

    /// <summary>
    /// Starts a panel whose first child is the translated title. That is why `WrapContentInFrame`
    /// skips index 0 by default.
    /// </summary>
    private StackPanel Section(string title)
    {
        var panel = Vertical();
        panel.Children.Add(new TextBlock { Text = T(title), FontSize = 16, FontWeight = FontWeight.Bold, Margin = new Thickness(0, 0, 0, 10) });
        return panel;
    }

    private static StackPanel Vertical(double bottom = 0)
    {
        return new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 0, 0, bottom), HorizontalAlignment = HorizontalAlignment.Stretch };
    }

    /// <summary>
    /// Unlike `Section`, this sets the translated text through `UiSafe.Do` instead of in the
    /// initializer.
    /// </summary>
    private static TextBlock SectionTitle(string text, double fontSize = 14)
    {
        var title = new TextBlock { FontSize = fontSize, FontWeight = FontWeight.Bold, Margin = new Thickness(0, 0, 0, 10) };
        UiSafe.Do(title, () => title.Text = T(text));
        return title;
    }

    /// <summary>
    /// Stacks the given controls vertically inside a bordered box styled by the "settings-frame"
    /// class.
    /// </summary>
    private static Border Frame(params Control[] children)
    {
        var panel = Vertical();
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }
        var border = new Border { Child = panel };
        border.Classes.Add("settings-frame");
        return border;
    }

    /// <summary>
    /// Same as `Frame`, with the extra "compact" class added for a tighter style.
    /// </summary>
    private static Border CompactFrame(params Control[] children)
    {
        var panel = Vertical();
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }
        var border = new Border { Child = panel };
        border.Classes.Add("settings-frame");
        border.Classes.Add("compact");
        return border;
    }

    /// <summary>
    /// Example: a title plus three controls gives Count 4. The three are snapshotted, indices 3, 2
    /// and 1 are removed, and one frame is appended, leaving two children. The snapshot is taken
    /// with `ToArray` before removal, because the lazy `Skip` would otherwise enumerate a
    /// collection that is shrinking. The controls are detached from the panel before the new frame
    /// adopts them. Panels with nothing past `startIndex` are left untouched.
    /// </summary>
    private static void WrapContentInFrame(StackPanel panel, int startIndex = 1)
    {
        if (panel.Children.Count <= startIndex)
        {
            return;
        }
        var content = panel.Children.Skip(startIndex).ToArray();
        for (var index = panel.Children.Count - 1; index >= startIndex; index--)
        {
            panel.Children.RemoveAt(index);
        }
        panel.Children.Add(Frame(content));
    }

    /// <summary>
    /// A width of zero or less means automatic width (NaN) and no right gap. Positive widths line
    /// labels up in a column with a 10-pixel gap.
    /// </summary>
    private static TextBlock Label(string text, double width = 180)
    {
        return new TextBlock { Text = T(text), Width = width > 0 ? width : double.NaN, Margin = new Thickness(0, 0, width > 0 ? 10 : 0, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    }

    /// <summary>
    /// `left` indents the hint; the Telegram panel uses 20.
    /// </summary>
    private static TextBlock Hint(string text, double left = 0)
    {
        var hint = new TextBlock { Text = T(text), Margin = new Thickness(left, 2, 0, 10) };
        hint.Classes.Add("hint-text");
        return hint;
    }

    /// <summary>
    /// Wraps content in a collapsible block that starts hidden under a "Тонкая настройка" toggle
    /// button.
    /// </summary>
    private static Control BuildAdvancedSettingsSection(Control content)
    {
        var chevron = new Path
        {
            Data = Geometry.Parse(ChevronRightPathData),
            Width = 14,
            Height = 14,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        chevron.Classes.Add("settings-chevron");
        var contentHost = new Border
        {
            Child = content,
            IsVisible = false,
            Margin = new Thickness(0, 6, 0, 0)
        };
        var toggleButton = new Button
        {
            Height = 28,
            MinHeight = 28,
            Padding = new Thickness(8, 0),
            Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            BorderThickness = new Thickness(1),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    chevron,
                    new TextBlock
                    {
                        Text = T("Тонкая настройка"),
                        FontSize = 13,
                        FontWeight = FontWeight.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            }
        };
        toggleButton.Classes.Add("advanced-toggle");
        toggleButton.Click += (_, _) =>
        {
            // The new state is computed once from the current visibility, so the content and the
            // chevron (right when closed, down when open) always change together.
            var isVisible = !contentHost.IsVisible;
            UiSafe.Do(contentHost, () => contentHost.IsVisible = isVisible);
            UiSafe.Do(chevron, () => chevron.Data = Geometry.Parse(isVisible ? ChevronDownPathData : ChevronRightPathData));
        };
        return new StackPanel
        {
            Children =
            {
                toggleButton,
                contentHost
            }
        };
    }

    /// <summary>
    /// Small 20×20 button whose content is a `Path` built from the given geometry string.
    /// </summary>
    private static Button TemplateIconButton(string pathData, double leftMargin = 4)
    {
        var button = new Button
        {
            Width = 20,
            Height = 20,
            Margin = new Thickness(leftMargin, 0, 0, 0),
            Content = new Path { Data = Geometry.Parse(pathData), Classes = { "header-path-icon" } }
        };
        button.Classes.Add("header-icon");
        return button;
    }

    /// <summary>
    /// Swaps the icon geometry in place. It does nothing if the button content is not a `Path`, as
    /// it is for buttons from `TemplateIconButton`.
    /// </summary>
    private static void SetTemplateIconState(Button button, string pathData)
    {
        UiSafe.Do(button, () =>
        {
            if (button.Content is Path path)
            {
                path.Data = Geometry.Parse(pathData);
            }
        });
    }

    /// <summary>
    /// Adapts a plain action to the form stored in `_saveActions`, a delegate that runs the action
    /// and returns null.
    /// </summary>
    private void Register(Action action)
    {
        _saveActions.Add(() =>
        {
            action();
            return null;
        });
    }

    private CheckBox AddCheckBox(Panel parent, string key, string text, bool defaultValue, double left = 0)
    {
        var checkBox = CheckRow(key, text, defaultValue, left, true);
        parent.Children.Add(checkBox);
        return checkBox;
    }

    /// <summary>
    /// Several of these checkboxes can exist across panels, all bound to one config key. Each is
    /// tracked in a shared list and mirrors the others whenever it changes, while only one save
    /// action is registered.
    /// </summary>
    private CheckBox AddAlwaysUseVirtualCursorForRegionShotCheckBox(Panel parent)
    {
        var checkBox = CheckRow(
            AlwaysUseVirtualCursorForRegionShotKey,
            Tr("shot_always_use_virtual_cursor_region"),
            false,
            0,
            false);
        _alwaysUseVirtualCursorForRegionShotCheckBoxes.Add(checkBox);
        RegisterAlwaysUseVirtualCursorForRegionShotSaveAction();
        checkBox.IsCheckedChanged += (_, _) => SyncAlwaysUseVirtualCursorForRegionShotCheckBoxes(checkBox);
        parent.Children.Add(checkBox);
        return checkBox;
    }

    /// <summary>
    /// Guarded so that multiple checkboxes add a single save action. Because the boxes are kept in
    /// sync, that action stores the first box's value, falling back to the current config value if
    /// the list is empty or the box state is null.
    /// </summary>
    private void RegisterAlwaysUseVirtualCursorForRegionShotSaveAction()
    {
        if (_alwaysUseVirtualCursorForRegionShotSaveRegistered)
        {
            return;
        }

        _alwaysUseVirtualCursorForRegionShotSaveRegistered = true;
        Register(() => _config.SetBool(
            AlwaysUseVirtualCursorForRegionShotKey,
            _alwaysUseVirtualCursorForRegionShotCheckBoxes.FirstOrDefault()?.IsChecked ?? _config.GetBool(AlwaysUseVirtualCursorForRegionShotKey, false)));
    }
}
