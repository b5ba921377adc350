using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow : ProtectedWindow
{
    private Control BuildTemplateEditor(
        string listKey,
        string indexKey,
        string defaultTextKey,
        string title,
        out CheckBox useTemplateCheckBox,
        out ComboBox templateComboBox,
        out TextBox templateTextBox,
        out TextBlock counterText,
        bool isReview = false)
    {
        var panel = Vertical(0);
        var templates = _config.GetList<PromptTemplateModel>(listKey);
        var selectedIndex = _config.GetInt(indexKey, -1);
        var useTemplate = selectedIndex >= 0 && selectedIndex < templates.Count;

        useTemplateCheckBox = new CheckBox
        {
            Content = T(title),
            IsChecked = useTemplate,
            Margin = new Thickness(0, 0, 0, 5)
        };

        templateComboBox = new ComboBox { Width = 230, HorizontalAlignment = HorizontalAlignment.Left };
        templateTextBox = new TextBox
        {
            AcceptsReturn = true,
            Height = 96,
            Width = 430,
            HorizontalAlignment = HorizontalAlignment.Left,
            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
            FontFamily = new global::Avalonia.Media.FontFamily("Consolas"),
            FontSize = 11,
            MaxLength = GetShotTemplateTextMaxLength(),
            IsReadOnly = true
        };
        counterText = Hint(string.Empty, 0);

        var addButton = TemplateIconButton(TemplateAddPathData, 6);
        var editButton = TemplateIconButton(TemplateEditPathData, 4);
        var deleteButton = TemplateIconButton(TemplateDeletePathData, 4);

        var templateSection = Vertical(0);
        panel.Children.Add(useTemplateCheckBox);
        templateSection.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(20, 0, 0, 6),
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                Label("Шаблон:", 70),
                templateComboBox,
                addButton,
                editButton,
                deleteButton
            }
        });
        templateSection.Children.Add(new StackPanel
        {
            Margin = new Thickness(20, 0, 0, 0),
            Children =
            {
                templateTextBox,
                counterText
            }
        });
        panel.Children.Add(templateSection);

        var useBox = useTemplateCheckBox;
        var combo = templateComboBox;
        var textBox = templateTextBox;
        var counter = counterText;
        // Re-entrancy guard: set while ApplyTemplateUiState or the length clamp writes to the
        // controls, so the checkbox, combo and text handlers ignore those programmatic changes
        // instead of saving or refreshing mid-update.
        bool updatingTemplateUi = false;
        // Rebuilds the combo from the stored list and sets enabled state and text. preferredIndex
        // wins, then the combo's current selection, then the remembered last index. The
        // focusTextBox argument is not read here.
        void ApplyTemplateUiState(bool enabled, bool focusTextBox, int? preferredIndex)
        {
            updatingTemplateUi = true;
            try
            {
                // Re-read from config on every call, because add, edit and delete persist the list
                // before calling this.
                var currentTemplates = _config.GetList<PromptTemplateModel>(listKey);
                var currentIndex = combo.SelectedIndex;
                combo.ItemsSource = currentTemplates.Select(t => SettingsSelectorText.PromptTemplateName(t)).ToList();
                combo.IsEnabled = enabled;
                textBox.IsReadOnly = !enabled;
                addButton.IsEnabled = enabled;
                editButton.IsEnabled = enabled;
                deleteButton.IsEnabled = enabled;

                if (!enabled)
                {
                    // When disabled the index is not clamped, so -1 leaves the combo empty and the
                    // text blank rather than forcing a selection.
                    var disabledIndex = preferredIndex ?? currentIndex;
                    combo.SelectedIndex = disabledIndex;
                    textBox.Text = disabledIndex >= 0 && disabledIndex < currentTemplates.Count
                        ? LimitShotTemplateText(currentTemplates[disabledIndex].Description)
                        : string.Empty;
                    UpdateTemplateCounter(textBox, counter);
                    return;
                }

                var lastIndex = GetLastTemplateIndex(isReview);
                var index = preferredIndex
                    ?? (currentIndex >= 0 ? currentIndex : lastIndex);
                // Clamp to a valid slot. On an empty list this still yields 0, which is why the
                // text lookup below bounds-checks again. Example: 3 templates and a remembered
                // index of 7 select index 2.
                index = Math.Clamp(index, 0, Math.Max(0, currentTemplates.Count - 1));
                combo.SelectedIndex = index;

                UiSafe.Do(textBox, () =>
                {
                    // MaxLength is recomputed here because developer mode may have changed since
                    // the box was built.
                    textBox.MaxLength = GetShotTemplateTextMaxLength();
                    textBox.Text = LimitShotTemplateText(index >= 0 && index < currentTemplates.Count
                        ? currentTemplates[index].Description
                        : string.Empty);
                    UpdateTemplateCounter(textBox, counter);
                });
            }
            finally
            {
                updatingTemplateUi = false;
            }
        }

        // Remember the stored selection so that unticking and re-ticking the checkbox returns to
        // the same template.
        if (useTemplate)
            SetLastTemplateIndex(isReview, selectedIndex);

        useBox.IsCheckedChanged += (_, _) =>
        {
            if (updatingTemplateUi)
                return;
            var isUsing = useBox.IsChecked == true;
            // Unticking keeps the current combo selection visible but read-only. Ticking restores
            // the current or last index.
            ApplyTemplateUiState(isUsing, isUsing, null);
        };

        combo.SelectionChanged += (_, _) =>
        {
            if (updatingTemplateUi)
                return;
            RefreshTemplatePreview(listKey, combo, textBox, counter);
        };

        textBox.TextChanged += (_, _) =>
        {
            if (updatingTemplateUi)
                return;
            // Outside developer mode, pasted or typed text longer than the limit is cut down. The
            // write-back runs under the guard so this handler does not re-enter itself.
            if (!IsDeveloperModeLlm())
            {
                var limited = LimitShotTemplateText(textBox.Text);
                if (!string.Equals(textBox.Text, limited, StringComparison.Ordinal))
                {
                    updatingTemplateUi = true;
                    try { textBox.Text = limited; }
                    finally { updatingTemplateUi = false; }
                }
            }
            // Every keystroke is persisted into the selected template, so switching the combo does
            // not lose edits.
            SaveCurrentTemplateText(listKey, combo, textBox);
            UpdateTemplateCounter(textBox, counter);
        };

        addButton.Click += async (_, _) =>
        {
            // A blank or cancelled name adds nothing.
            var newName = await CreateSelectorNameAsync(this);
            if (string.IsNullOrWhiteSpace(newName))
                return;
            var list = _config.GetList<PromptTemplateModel>(listKey);
            var created = new PromptTemplateModel(newName, string.Empty);
            list.Add(created);
            _config.SetList(listKey, list);
            // The new template becomes the stored selection and is shown right away with empty
            // text.
            _config.SetInt(indexKey, list.Count - 1);
            ApplyTemplateUiState(true, false, list.Count - 1);
        };

        editButton.Click += async (_, _) =>
        {
            var list = _config.GetList<PromptTemplateModel>(listKey);
            var idx = combo.SelectedIndex;
            if (idx < 0 || idx >= list.Count)
                return;

            var existing = list[idx];
            var edited = await CreateTemplateEditorAsync(
                this,
                Tr("template_edit_title"),
                existing);
            if (edited == null)
                return;

            // A blank name after trimming keeps the old selector name, but the text is always
            // replaced, even with an empty string.
            var selectorName = edited.Value.SelectorName.Trim();
            if (!string.IsNullOrWhiteSpace(selectorName))
                list[idx].SelectorName = selectorName;
            list[idx].Description = edited.Value.Text;
            _config.SetList(listKey, list);
            RefreshTemplatePreview(listKey, combo, textBox, counter);
        };

        deleteButton.Click += async (_, _) =>
        {
            var list = _config.GetList<PromptTemplateModel>(listKey);
            // At least one template must remain, so deleting the last one is refused with a
            // message.
            if (list.Count <= 1)
            {
                await ShowMessageAsync(Tr("attention"), Tr("template_delete_last"));
                return;
            }
            var idx = combo.SelectedIndex;
            if (idx < 0 || idx >= list.Count)
                return;
            if (!await ShowConfirmAsync(
                    Tr("template_delete_title"),
                    TrFormat("template_delete_single", SettingsSelectorText.PromptTemplateName(list[idx])),
                    isDestructive: true))
                return;

            list.RemoveAt(idx);
            _config.SetList(listKey, list);
            // After removal the same position is selected, or the new last item if the deleted one
            // was at the end. Example: deleting index 4 of 5 selects index 3. The count is at
            // least 1 here because of the check above.
            var next = Math.Clamp(idx, 0, list.Count - 1);
            _config.SetInt(indexKey, next);
            ApplyTemplateUiState(true, false, next);
        };

        // Runs on save. If nothing valid is selected, the box text is stored as a new
        // fallback-named template so it is not lost. An unticked checkbox stores -1 as the index,
        // while the template text itself is still kept.
        _saveActions.Add(() =>
        {
            var items = _config.GetList<PromptTemplateModel>(listKey);
            var selectedIndex = combo.SelectedIndex;
            if (selectedIndex < 0 || selectedIndex >= items.Count)
            {
                // The fallback name is numbered by the new count. Example: 2 existing items give a
                // suffix of 3.
                items.Add(new PromptTemplateModel($"{Tr("default_template_fallback")} {items.Count + 1}", textBox.Text));
                selectedIndex = items.Count - 1;
            }
            items[selectedIndex].Description = LimitShotTemplateText(textBox.Text);
            var enabled = useBox.IsChecked == true;
            if (enabled)
                SetLastTemplateIndex(isReview, selectedIndex);
            else
                selectedIndex = -1;
            _config.SetInt(indexKey, selectedIndex);
            _config.SetList(listKey, items);
            return null;
        });

        ApplyTemplateUiState(useTemplate, false, null);
        return panel;
    }

    /// <summary>
    /// Session-only memory of the last used index, kept separately for the review and shot editors.
    /// </summary>
    private int GetLastTemplateIndex(bool isReview) => isReview ? _lastReviewTemplateIndex : _lastShotTemplateIndex;

    private void SetLastTemplateIndex(bool isReview, int index)
    {
        if (isReview)
            _lastReviewTemplateIndex = index;
        else
            _lastShotTemplateIndex = index;
    }

    /// <summary>
    /// Loads the selected template's text into the box, trimmed to the current limit. An
    /// out-of-range selection shows empty text.
    /// </summary>
    private void RefreshTemplatePreview(
        string listKey,
        ComboBox templateComboBox,
        TextBox templateTextBox,
        TextBlock counterText)
    {
        var templates = _config.GetList<PromptTemplateModel>(listKey);
        var idx = templateComboBox.SelectedIndex;
        UiSafe.Do(templateTextBox, () =>
        {
            templateTextBox.MaxLength = GetShotTemplateTextMaxLength();
            templateTextBox.Text = LimitShotTemplateText(idx >= 0 && idx < templates.Count
                ? templates[idx].Description
                : string.Empty);
            UpdateTemplateCounter(templateTextBox, counterText);
        });
    }

    /// <summary>
    /// Writes the box text into the selected template. Nothing is saved when no valid item is
    /// selected.
    /// </summary>
    private void SaveCurrentTemplateText(
        string listKey,
        ComboBox templateComboBox,
        TextBox templateTextBox)
    {
        var items = _config.GetList<PromptTemplateModel>(listKey);
        var idx = templateComboBox.SelectedIndex;
        if (idx < 0 || idx >= items.Count)
            return;

        items[idx].Description = LimitShotTemplateText(templateTextBox.Text);
        _config.SetList(listKey, items);
    }

    /// <summary>
    /// Developer mode shows a bare count, since there is no limit to show against.
    /// </summary>
    private void UpdateTemplateCounter(TextBox textBox, TextBlock counterText)
    {
        var count = textBox.Text?.Length ?? 0;
        if (IsDeveloperModeLlm())
        {
            UiSafe.Do(counterText, () => counterText.Text = $"{count}");
            return;
        }

        var maxLength = GetShotTemplateMaxLength();
        UiSafe.Do(counterText, () => counterText.Text = $"{count}/{maxLength}");
    }

    /// <summary>
    /// int.MaxValue effectively removes the TextBox length cap in developer mode.
    /// </summary>
    private int GetShotTemplateTextMaxLength()
    {
        return IsDeveloperModeLlm()
            ? int.MaxValue
            : GetShotTemplateMaxLength();
    }

    private static int GetShotTemplateMaxLength()
    {
        return GlobalServerConfig.Instance.GetShotTemplateMaxLength();
    }

    /// <summary>
    /// Null becomes an empty string. In developer mode text is returned unchanged. Otherwise it is
    /// truncated to the server-provided limit, counted in UTF-16 chars.
    /// </summary>
    private string LimitShotTemplateText(string? text)
    {
        var value = text ?? string.Empty;
        if (IsDeveloperModeLlm())
            return value;

        var maxLength = GetShotTemplateMaxLength();
        return value.Length <= maxLength ? value : value[..maxLength];
    }

    private bool IsDeveloperModeLlm()
    {
        // Parsing ignores case. A missing or unparsable setting counts as not developer mode. Only
        // LLM and LLM_STT lift the limit.
        return Enum.TryParse(
                   _config.GetString("DEVELOPER_MODE", DeveloperMode.OFF.ToString()),
                   true,
                   out DeveloperMode developerMode)
               && (developerMode == DeveloperMode.LLM || developerMode == DeveloperMode.LLM_STT);
    }

    private Control BuildStealthPanel()
    {
        var panel = Vertical(0);
        panel.Children.Add(StealthTextBlock("stealth_settings_title", 16, FontWeight.Bold, new Thickness(0, 0, 0, 10)));

        var column = Vertical(0);
        column.Children.Add(StealthTextBlock("stealth_description", 12, FontWeight.Normal, new Thickness(0, 0, 0, 12), Brushes.Gray));

        _stealthAppNameTextBox = new TextBox { Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
        UiSafe.Do(_stealthAppNameTextBox, () =>
        {
            _stealthAppNameTextBox.Text = _config.GetString("MacStealthAppName", string.Empty);
            _stealthAppNameTextBox.Watermark = Tr("stealth_app_name_watermark");
        });
        column.Children.Add(StealthLabeledRow("stealth_app_name_label", _stealthAppNameTextBox));

        _stealthIconPath = _config.GetString("MacStealthIconPath", string.Empty);
        _stealthIconPreviewImage = new Image
        {
            Width = 30,
            Height = 30,
            Stretch = global::Avalonia.Media.Stretch.Uniform,
            IsVisible = false
        };
        _stealthIconPreviewPlaceholder = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        UiSafe.Do(_stealthIconPreviewPlaceholder, () => _stealthIconPreviewPlaceholder.Text = Tr("stealth_icon_none"));
        var iconPreviewFrame = new Border
        {
            Width = 34,
            Height = 34,
            Padding = new Thickness(2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = _stealthIconPreviewImage
        };
        iconPreviewFrame.Classes.Add("settings-frame");
        iconPreviewFrame.Classes.Add("compact");
        var iconPreviewPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                iconPreviewFrame,
                _stealthIconPreviewPlaceholder
            }
        };
        UiSafe.Do(_stealthIconPreviewPlaceholder, () => _stealthIconPreviewPlaceholder.Margin = new Thickness(8, 0, 0, 0));
        // Start with the placeholder shown. A stored icon path replaces it asynchronously once its
        // preview loads.
        UpdateStealthIconPreviewEmptyState();
        if (!string.IsNullOrWhiteSpace(_stealthIconPath))
            _ = LoadInitialStealthIconPreviewAsync(_stealthIconPath);

        var selectIconButton = new Button
        {
            Width = 105,
            Height = 26,
            Margin = new Thickness(0, 0, 8, 0)
        };
        UiSafe.Do(selectIconButton, () => selectIconButton.Content = Tr("stealth_icon_select_button"));
        selectIconButton.Click += async (_, _) => await SelectStealthIconAsync();

        var iconGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        Grid.SetColumn(selectIconButton, 0);
        Grid.SetColumn(iconPreviewPanel, 1);
        iconGrid.Children.Add(selectIconButton);
        iconGrid.Children.Add(iconPreviewPanel);
        column.Children.Add(StealthLabeledRow("stealth_icon_label", iconGrid));

        _stealthApplyButton = new Button
        {
            Width = 120,
            Height = 28,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        UiSafe.Do(_stealthApplyButton, () => _stealthApplyButton.Content = Tr("stealth_apply_button"));
        _stealthApplyButton.Click += async (_, _) => await ApplyMacStealthAsync();
        var applyRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(HotkeyGestureTextBoxWidth, 2, 0, 0),
            Children =
            {
                _stealthApplyButton
            }
        };
        column.Children.Add(applyRow);

        // The name and icon path are persisted only on save, not when the icon is picked.
        _saveActions.Add(() =>
        {
            _config.SetString("MacStealthAppName", _stealthAppNameTextBox.Text);
            _config.SetString("MacStealthIconPath", _stealthIconPath ?? string.Empty);
            return null;
        });

        panel.Children.Add(Frame(column));
        return panel;
    }

    private async Task SelectStealthIconAsync()
    {
        var result = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Tr("stealth_file_picker_title"),
            AllowMultiple = false,
            FileTypeFilter = BuildStealthIconFileTypes()
        });
        var file = result.FirstOrDefault();
        if (file == null)
            return;

        // Only files with a local filesystem path are accepted. Other storage sources are rejected
        // with a message.
        string? localPath = file.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(localPath))
        {
            await ShowMessageAsync(Tr("attention"), Tr("stealth_error_no_local_icon"));
            return;
        }

        try
        {
            // The preview is loaded before the path is committed, so a file that fails to decode
            // leaves the previous selection unchanged.
            var preview = await LoadStealthIconPreviewBitmapAsync(localPath);
            _stealthIconPath = localPath;
            SetStealthIconPreview(preview);
        }
        catch (Exception ex)
        {
            LogHelper.Log($"[MacStealth] Icon preview failed: {ex.Message}", ex);
            await ShowMessageAsync(Tr("attention"), ex.Message);
        }
    }

    private async Task LoadInitialStealthIconPreviewAsync(string iconPath)
    {
        try
        {
            var preview = await LoadStealthIconPreviewBitmapAsync(iconPath);
            // The user may have picked another icon while this load was running. A stale result is
            // disposed instead of overwriting the newer preview.
            if (string.Equals(_stealthIconPath, iconPath, StringComparison.Ordinal))
                SetStealthIconPreview(preview);
            else
                preview.Dispose();
        }
        catch (Exception ex)
        {
            LogHelper.Log($"[MacStealth] Initial icon preview failed: {ex.Message}", ex);
        }
    }

    private static async Task<Bitmap> LoadStealthIconPreviewBitmapAsync(string iconPath)
    {
        // PNG conversion runs off the UI thread. Only the bitmap decode happens on the caller's
        // thread.
        var pngBytes = await Task.Run(() => MacStealthIconPreviewService.CreatePngBytes(iconPath));
        // The stream can be disposed after construction because Bitmap decodes it in its
        // constructor.
        await using var stream = new MemoryStream(pngBytes);
        return new Bitmap(stream);
    }

    /// <summary>
    /// Takes ownership of the bitmap. The previous one is disposed only after the image source has
    /// been switched to the new one.
    /// </summary>
    private void SetStealthIconPreview(Bitmap preview)
    {
        var oldPreview = _stealthIconPreviewBitmap;
        _stealthIconPreviewBitmap = preview;
        UiSafe.Do(this, () =>
        {
            if (_stealthIconPreviewImage != null)
            {
                _stealthIconPreviewImage.Source = preview;
                _stealthIconPreviewImage.IsVisible = true;
            }
            if (_stealthIconPreviewPlaceholder != null)
                _stealthIconPreviewPlaceholder.IsVisible = false;
        });
        oldPreview?.Dispose();
    }

    private void UpdateStealthIconPreviewEmptyState()
    {
        UiSafe.Do(this, () =>
        {
            if (_stealthIconPreviewImage != null)
            {
                _stealthIconPreviewImage.Source = null;
                _stealthIconPreviewImage.IsVisible = false;
            }
            if (_stealthIconPreviewPlaceholder != null)
            {
                _stealthIconPreviewPlaceholder.IsVisible = true;
                _stealthIconPreviewPlaceholder.Text = Tr("stealth_icon_none");
            }
        });
    }

    private void DisposeStealthIconPreview()
    {
        UiSafe.Do(this, () =>
        {
            if (_stealthIconPreviewImage != null)
                _stealthIconPreviewImage.Source = null;
        });
        // Clears the image source first so the control no longer refers to the bitmap when it is
        // disposed.
        _stealthIconPreviewBitmap?.Dispose();
        _stealthIconPreviewBitmap = null;
    }

    private async Task ShowStealthCreatedMessageAsync(MacStealthAppBundleResult result)
    {
        var content = BuildStealthCreatedMessageContent(result);
        var dialog = MessageDialogWindow.CreateWithContent(
            Tr("stealth_created_title"),
            content);
        await OwnedDialogHelper.ShowDialogAsync<bool?>(dialog, this);
    }
}
