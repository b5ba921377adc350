/*
 * Builds the AI model section of the settings window and the rows that bind a model and thinking
 * level to a hotkey. The answer and shot combo boxes are first filled from the model cache.
 * LoadAiModelsPanelAsync later refills them, and each user selection is written back to _config.
 * Hotkey rows take their model options from the answer models, the configured model and every
 * model named by an existing hotkey action. Deleting a row goes through SaveAiModelHotkeyActions,
 * and the row is rolled back if that fails. The _updatingAiModelsUi flag keeps the
 * SelectionChanged handlers from writing to config while the code itself is repopulating a combo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using Path = Avalonia.Controls.Shapes.Path;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow : ProtectedWindow
{
    /// <summary>
    /// Lays out one hotkey row in three columns: the model display name (star width), the gesture
    /// text (150) and a 32-wide column for the delete button. The delete handler changes the shared
    /// actions list in place, so the caller's list and the saved state stay in step.
    /// </summary>
    private Grid BuildAiModelHotkeyRow(AiModelHotkeyRow row, List<HotkeyActionConfig> actions, Panel rows,
        ComboBox modelCombo, TextBlock statusText)
    {
        var rowGrid = new Grid {ColumnDefinitions = new ColumnDefinitions("*,150,32")};
        rowGrid.Margin = new Thickness(0, 0, 0, 4);

        var modelText = new TextBlock {TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center};
        UiSafe.Do(modelText, () => modelText.Text = GetAiModelHotkeyDisplayName(row.Selection));
        rowGrid.Children.Add(modelText);

        var hotkeyText = new TextBlock
        {
            FontFamily = new FontFamily("Consolas"), TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        UiSafe.Do(hotkeyText, () => hotkeyText.Text = GetHotkeyText(row.Action));
        Grid.SetColumn(hotkeyText, 1);
        rowGrid.Children.Add(hotkeyText);

        var deleteButton = new Button {Width = 28, Height = 24, Padding = new Thickness(0)};
        var clearIcon = new Path
        {
            Data = Geometry.Parse(CrossIconPathData), Width = 11, Height = 11, Stretch = Stretch.Uniform,
            Classes = {"header-path-icon"},
            Fill = ApplicationThemeService.CreateBrush(
                ApplicationThemeService.GetPalette(_config.GetString("Theme", "Light")).Foreground, "#000000"),
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        deleteButton.Content = clearIcon;
        deleteButton.Click += (_, _) =>
        {
            // The index is taken before removal so a failed save can put the action back where it
            // was. Math.Clamp keeps the Insert index within 0..Count, so an IndexOf result of -1
            // becomes 0.
            var originalIndex = actions.IndexOf(row.Action);
            actions.Remove(row.Action);
            // On failure SaveAiModelHotkeyActions has already shown the error text, so this branch
            // only restores the list and redraws the rows.
            if (!SaveAiModelHotkeyActions(actions, statusText))
            {
                actions.Insert(Math.Clamp(originalIndex, 0, actions.Count), row.Action);
                RefreshAiModelHotkeyRows(rows, actions, modelCombo, statusText);
                return;
            }

            // The model combo is rebuilt after a delete because its options include models taken
            // from the remaining hotkey actions. The current selection is kept if there is one,
            // otherwise the deleted row's model and effort are used.
            var selected = modelCombo.SelectedItem as AiModelDto;
            UpdateAiModelHotkeyModelCombo(modelCombo, actions, selected?.TechnicalName ?? row.Selection.AiModel,
                selected?.ThinkingLevel ?? row.Selection.AiModelEffort);
            RefreshAiModelHotkeyRows(rows, actions, modelCombo, statusText);
            ShowAiModelHotkeyMessage(statusText, "Горячая клавиша удалена", false);
        };
        Grid.SetColumn(deleteButton, 2);
        rowGrid.Children.Add(deleteButton);

        return rowGrid;
    }

    private void UpdateAiModelHotkeyModelCombo(ComboBox modelCombo, IEnumerable<HotkeyActionConfig> actions,
        string selectedModel, string selectedThinkingLevel)
    {
        var options = BuildAiModelHotkeyModelOptions(actions);
        // Selection falls back in three steps: an exact match on name and thinking level, then the
        // name alone, ignoring case, then the first option.
        var selected = options.FirstOrDefault(option => MatchesHotkeySelection(option, selectedModel, selectedThinkingLevel))
                       ?? options.FirstOrDefault(option =>
                           string.Equals(option.TechnicalName, selectedModel, StringComparison.OrdinalIgnoreCase))
                       ?? options.FirstOrDefault();

        UiSafe.Do(modelCombo, () =>
        {
            modelCombo.ItemsSource = options;
            modelCombo.SelectedItem = selected;
            modelCombo.IsEnabled = options.Count > 0;
        });
    }

    /// <summary>
    /// Starts from the loaded answer models and appends the configured answer model and every model
    /// decoded from a hotkey action id. AddSavedHotkeyOption skips names already present, so each
    /// technical name appears once.
    /// </summary>
    private IReadOnlyList<AiModelDto> BuildAiModelHotkeyModelOptions(IEnumerable<HotkeyActionConfig> actions)
    {
        var options = _answerModels.ToList();
        AddSavedHotkeyOption(options, _config.GetString("AiModel", "CHAT_GPT_AUTO"),
            _config.GetString("AiModelEffort", string.Empty));

        foreach (var action in actions)
            if (AiModelHotkeyActions.TryGetSelection(action.Id, out var selection))
                AddSavedHotkeyOption(options, selection.AiModel, selection.AiModelEffort);

        // This is reached when no answer models are loaded and the configured model name is blank.
        // Adding the default keeps the combo from being empty.
        if (options.Count == 0)
            AddSavedHotkeyOption(options, "CHAT_GPT_AUTO", string.Empty);

        return options;
    }

    /// <summary>
    /// Duplicates are detected by technical name only. If "gpt" with effort "high" is already
    /// listed, adding "GPT" with "low" does nothing, and the "low" level gets no option of its own.
    /// Blank names are ignored.
    /// </summary>
    private static void AddSavedHotkeyOption(List<AiModelDto> options, string model, string thinkingLevel)
    {
        if (string.IsNullOrWhiteSpace(model) || options.Any(option =>
                string.Equals(option.TechnicalName, model, StringComparison.OrdinalIgnoreCase))) return;

        options.Add(new AiModelDto
            {TechnicalName = model, HumanName = model, Description = model, ThinkingLevel = thinkingLevel});
    }

    private static bool MatchesHotkeySelection(AiModelDto option, string model, string thinkingLevel)
    {
        return string.Equals(option.TechnicalName, model, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(option.ThinkingLevel, thinkingLevel, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns an empty string when nothing is selected or the selected name is blank. Otherwise it
    /// builds the action id from the technical name and the thinking level.
    /// </summary>
    private static string GetSelectedAiModelHotkeyActionId(ComboBox modelCombo)
    {
        return modelCombo.SelectedItem is not AiModelDto selected
               || string.IsNullOrWhiteSpace(selected.TechnicalName)
            ? string.Empty
            : AiModelHotkeyActions.CreateActionId(selected.TechnicalName, selected.ThinkingLevel);
    }

    /// <summary>
    /// A loaded model is used only when both name and effort match. Otherwise the row shows the raw
    /// technical name.
    /// </summary>
    private string GetAiModelHotkeyDisplayName(AiModelHotkeySelection selection)
    {
        var model = _answerModels.FirstOrDefault(option =>
            MatchesHotkeySelection(option, selection.AiModel, selection.AiModelEffort));
        return model == null ? selection.AiModel : AiModelComboBoxPresentation.BuildDisplayTitle(model);
    }

    /// <summary>
    /// Clears both the keyboard and the mouse gesture on the draft action, then empties the text
    /// box.
    /// </summary>
    private static void ClearDraftAiModelHotkey(HotkeyActionConfig draftAction, TextBox hotkeyTextBox)
    {
        draftAction.Gesture = string.Empty;
        draftAction.MouseGesture = string.Empty;
        UiSafe.Do(hotkeyTextBox, () => hotkeyTextBox.Text = string.Empty);
    }

    /// <summary>
    /// Each action's hotkey values are normalized the same way as the input, so differences that
    /// NormalizeHotkeyText removes are ignored. The first matching action is returned, and null
    /// when none matches.
    /// </summary>
    private static bool TryFindAiModelHotkeyDuplicate(IEnumerable<HotkeyActionConfig> actions, string gesture,
        out HotkeyActionConfig duplicateAction)
    {
        var normalized = NormalizeHotkeyText(gesture);
        duplicateAction = actions.FirstOrDefault(action =>
            GetHotkeyValues(action).Any(value => NormalizeHotkeyText(value) == normalized));
        return duplicateAction != null;
    }

    /// <summary>
    /// Checks for duplicates across the whole list before writing anything. A conflict or an
    /// exception returns false and leaves a message in statusText, and callers use false as the
    /// signal to undo their change.
    /// </summary>
    private bool SaveAiModelHotkeyActions(IReadOnlyList<HotkeyActionConfig> actions, TextBlock statusText)
    {
        var duplicate = FindDuplicateHotkey(actions);
        if (duplicate != null)
        {
            ShowAiModelHotkeyMessage(statusText, FormatHotkeyDuplicateMessage(duplicate.Value.Item1, duplicate.Value.Item2), true);
            return false;
        }

        try
        {
            HotkeysConfigStore.Save(actions);
            NotifyHotkeysChanged(actions);
            return true;
        }
        catch (Exception exception)
        {
            // The exception is logged and the user sees a short message instead of the exception
            // text.
            LogHelper.Log("[Settings] Failed to save AI model hotkeys: " + exception.Message, exception);
            ShowAiModelHotkeyMessage(statusText, "Не удалось сохранить горячие клавиши", true);
            return false;
        }
    }

    private static void ShowAiModelHotkeyMessage(TextBlock statusText, string message, bool isError)
    {
        UiSafe.Do(statusText, () =>
        {
            statusText.Text = message;
            // Errors are shown in red and successes in green.
            statusText.Foreground = ApplicationThemeService.CreateBrush(isError ? "#EF4444" : "#22C55E", "#000000");
        });
    }

    /// <summary>
    /// The cache is read first so the combos can show models at once, before LoadAiModelsPanelAsync
    /// finishes. UpdateModelDetails runs last because it reads _aiModelCombo and _aiModelLimitText,
    /// which are only set above.
    /// </summary>
    private Control BuildAiModelsPanel()
    {
        InitializeAiModelsFromCache();
        var section = Section("Модели ИИ");
        var answerPanel = Vertical();
        answerPanel.Children.Add(SectionTitle("Модель ИИ для ответов:"));
        _aiModelCombo = CreateModelComboBox(_answerModels, _config.GetString("AiModel", "CHAT_GPT_AUTO"),
            _config.GetString("AiModelEffort", string.Empty));
        // Each change of selection writes to config immediately, unless _updatingAiModelsUi is
        // set.
        _aiModelCombo.SelectionChanged += (_, _) => SaveSelectedAnswerModel();
        answerPanel.Children.Add(LabeledControl("Модель:", _aiModelCombo, HotkeyGestureTextBoxWidth, false));
        _aiModelLimitText = Hint(string.Empty, HotkeyGestureTextBoxWidth);
        answerPanel.Children.Add(_aiModelLimitText);
        answerPanel.Children.Add(BuildAnswerModelMainFormOptionsRow());
        Register(SaveSelectedAnswerModel);
        section.Children.Add(Frame(answerPanel));

        var shotPanel = Vertical();
        shotPanel.Children.Add(SectionTitle("Модель ИИ для шотов:"));
        _shotAiModelCombo = CreateModelComboBox(_shotModels, _config.GetString("ShotAiModel", "GPT_5_4"),
            _config.GetString("ShotAiModelEffort", string.Empty));
        _shotAiModelCombo.SelectionChanged += (_, _) => SaveSelectedShotModel();
        shotPanel.Children.Add(LabeledControl("Модель:", _shotAiModelCombo, HotkeyGestureTextBoxWidth, false));
        Register(SaveSelectedShotModel);
        AddCheckBox(shotPanel, "ShowAiReasoning", "Показывать процесс рассуждений", false);
        section.Children.Add(Frame(shotPanel));
        UpdateModelDetails();
        return section;
    }

    private Control BuildAnswerModelMainFormOptionsRow()
    {
        // The checkbox order in the horizontal panel sets the layout: the selector checkbox gets
        // an 18-unit right margin to separate it from the toast checkbox.
        var selectorCheckBox = CheckRow("ShowAnswerModelSelectorOnMainForm", "Выбор модели на главной форме", true, 0, true);
        ConfigureAnswerModelSelectorCheckBox(selectorCheckBox);
        var toastCheckBox = CheckRow("ShowAnswerModelChangeToast", "Показывать уведомление о смене модели", false, 0, true);
        selectorCheckBox.Margin = new Thickness(0, 0, 18, 5);
        toastCheckBox.Margin = new Thickness(0, 0, 0, 5);

        var panel = new StackPanel {Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0)};
        panel.Children.Add(selectorCheckBox);
        panel.Children.Add(toastCheckBox);
        return panel;
    }

    /// <summary>
    /// IsEnabled depends on the real model list, not on options. A saved model that survives only
    /// as an inserted placeholder is shown, but the combo stays disabled.
    /// </summary>
    private ComboBox CreateModelComboBox(IReadOnlyList<AiModelDto> models, string savedModel,
        string savedThinkingLevel)
    {
        var options = BuildModelOptionsPreservingSaved(models, savedModel, savedThinkingLevel);
        var combo = new ComboBox();
        combo.ItemsSource = options;
        combo.SelectedItem = FindSelectedModel(options, savedModel, savedThinkingLevel);
        combo.IsEnabled = models.Count > 0;
        combo.Classes.Add("ai-model-combo");
        AiModelComboBoxPresentation.Configure(combo);
        return combo;
    }

    /// <summary>
    /// On a cache miss the existing _answerModels and _shotModels are left as they are.
    /// </summary>
    private void InitializeAiModelsFromCache()
    {
        var language = _config.GetString("Language", "ru");
        if (!AiModelsCache.TryGetCached(AppState.UserId, language, out var snapshot)) return;
        _answerModels = snapshot.AnswerModels.ToList();
        _shotModels = snapshot.ShotModels.ToList();
    }

    private async Task LoadAiModelsPanelAsync()
    {
        // The flag is set before the await, so a second call made while loading is under way
        // returns at once instead of starting another load.
        if (_aiModelsLoaded) return;
        _aiModelsLoaded = true;
        var language = _config.GetString("Language", "ru");
        // ConfigureAwait(false) lets the rest of the method run off the UI thread, which is why
        // the control updates below are wrapped in UiSafe.Do.
        var snapshot = await AiModelsCache.EnsureLoadedAsync(AppState.UserId, language).ConfigureAwait(false);
        _answerModels = snapshot.AnswerModels.ToList();
        _shotModels = snapshot.ShotModels.ToList();

        UiSafe.Do(this, () =>
        {
            ApplyModels(_aiModelCombo, _answerModels, _config.GetString("AiModel", "CHAT_GPT_AUTO"),
                _config.GetString("AiModelEffort", string.Empty));
            ApplyModels(_shotAiModelCombo, _shotModels, _config.GetString("ShotAiModel", "GPT_5_4"),
                _config.GetString("ShotAiModelEffort", string.Empty));
            UpdateModelDetails();
        });
    }

    private void ApplyModels(ComboBox comboBox, IReadOnlyList<AiModelDto> models, string savedModel,
        string savedThinkingLevel)
    {
        // The combo can be null if the models panel has not been built yet.
        if (comboBox == null) return;
        var options = BuildModelOptionsPreservingSaved(models, savedModel, savedThinkingLevel);
        // Setting ItemsSource and SelectedItem raises SelectionChanged. The flag makes the save
        // handlers return early, and the finally block clears it even if an assignment throws.
        _updatingAiModelsUi = true;
        try
        {
            comboBox.ItemsSource = options;
            comboBox.SelectedItem = FindSelectedModel(options, savedModel, savedThinkingLevel);
            comboBox.IsEnabled = models.Count > 0;
        }
        finally
        {
            _updatingAiModelsUi = false;
        }
    }

    /// <summary>
    /// If the saved model is missing from the list, a placeholder using the saved name and thinking
    /// level is inserted at index 0. The saved choice can then still be selected instead of
    /// silently switching to another model.
    /// </summary>
    private static List<AiModelDto> BuildModelOptionsPreservingSaved(IReadOnlyList<AiModelDto> models,
        string savedModel, string savedThinkingLevel)
    {
        var options = models.ToList();
        if (!string.IsNullOrWhiteSpace(savedModel) && options.All(option =>
                !string.Equals(option.TechnicalName, savedModel, StringComparison.OrdinalIgnoreCase)))
            options.Insert(0, new AiModelDto
                {TechnicalName = savedModel, HumanName = savedModel, Description = savedModel, ThinkingLevel = savedThinkingLevel});
        return options;
    }

    /// <summary>
    /// Works like the DTO version but returns technical names only and drops blank ones. An empty
    /// result becomes a single empty string, so the list always has at least one entry.
    /// </summary>
    internal static List<string> BuildModelValuesPreservingSaved(IReadOnlyList<AiModelDto> models, string savedModel)
    {
        var options = models
            .Where(model => !string.IsNullOrWhiteSpace(model.TechnicalName))
            .Select(model => model.TechnicalName)
            .ToList();
        if (!string.IsNullOrWhiteSpace(savedModel) && options.All(option =>
                !string.Equals(option, savedModel, StringComparison.OrdinalIgnoreCase)))
            options.Insert(0, savedModel);
        if (options.Count == 0) options.Add(string.Empty);
        return options;
    }

    private static AiModelDto FindSelectedModel(IReadOnlyList<AiModelDto> options, string savedModel,
        string savedThinkingLevel)
    {
        // The fallback order is exact name and thinking level, then name only, then the first
        // option. It returns null only when options is empty.
        return options.FirstOrDefault(option => Matches(option, savedModel, savedThinkingLevel))
               ?? options.FirstOrDefault(option =>
                   string.Equals(option.TechnicalName, savedModel, StringComparison.OrdinalIgnoreCase))
               ?? options.FirstOrDefault();
    }

    private static bool Matches(AiModelDto option, string model, string thinkingLevel)
    {
        return string.Equals(option.TechnicalName, model, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(option.ThinkingLevel, thinkingLevel, StringComparison.OrdinalIgnoreCase);
    }

    private void SaveSelectedAnswerModel()
    {
        // Skips the write during programmatic updates and when nothing is selected. The answer
        // model also refreshes the limit hint, which the shot model has no equivalent of.
        if (_updatingAiModelsUi || _aiModelCombo?.SelectedItem is not AiModelDto selected) return;
        _config.SetString("AiModel", selected.TechnicalName);
        _config.SetString("AiModelEffort", selected.ThinkingLevel);
        UpdateModelDetails();
    }

    private void SaveSelectedShotModel()
    {
        if (_updatingAiModelsUi || _shotAiModelCombo?.SelectedItem is not AiModelDto selected) return;
        _config.SetString("ShotAiModel", selected.TechnicalName);
        _config.SetString("ShotAiModelEffort", selected.ThinkingLevel);
    }

    private void UpdateModelDetails()
    {
        // This can run before the hint text block exists, for example from the answer combo
        // handler during panel construction.
        if (_aiModelLimitText == null) return;
        var selected = _aiModelCombo?.SelectedItem as AiModelDto;
        UiSafe.Do(_aiModelLimitText, () =>
        {
            // The size is formatted with invariant grouping, and the commas are then replaced with
            // dots, so 120000 becomes "120.000". A missing selection or a size of zero gives empty
            // text, which hides the hint.
            _aiModelLimitText.Text = selected?.MaxTemplateSize > 0
                ? Tf("max_template_size", selected.MaxTemplateSize.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture).Replace(",", "."))
                : string.Empty;
            _aiModelLimitText.IsVisible = !string.IsNullOrWhiteSpace(_aiModelLimitText.Text);
        });
    }
}
