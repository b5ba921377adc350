/*
 * Builds the clarifications page of the settings window: display options for the clarification
 * buttons, an editor for adding a clarification, and a list of the existing ones, each tied to a
 * hotkey action. The clarifications live in _answerClarifications, which is loaded from the config
 * when the panel is built and written back only by the save action the panel registers.
 * SyncClarificationHotkeyActions keeps the clarification hotkey actions in step with that list. It
 * runs at build time and again before every redraw, because each add or delete ends with
 * RefreshClarificationRows rebuilding all rows from scratch. NotifyHotkeysChanged is called
 * whenever the set of bound hotkeys may have changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AvaloniaEdit;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow : ProtectedWindow
{
    /// <summary>
    /// Loads the list and syncs the hotkey actions before any control is built, so the hotkey boxes
    /// and rows below all work from one reconciled list of actions.
    /// </summary>
    private Control BuildClarificationsPanel()
    {
        _answerClarifications = RuntimeConfiguration.LoadAnswerClarifications(_config);
        List<HotkeyActionConfig> hotkeyActions = GetHotkeyActions();
        SyncClarificationHotkeyActions(hotkeyActions);

        StackPanel panel = Vertical();

        var title = new TextBlock { FontSize = 16, FontWeight = FontWeight.Bold, Margin = new Thickness(0, 0, 0, 10) };
        UiSafe.Do(title, () => title.Text = Tr("nav_clarifications"));
        panel.Children.Add(title);

        StackPanel scopeParametersPanel = Vertical();
        var showButtonsCheckBox = new CheckBox
        {
            IsChecked = _config.GetBool("AnswerClarificationsEnabled", true),
            Margin = new Thickness(0, 0, 0, 8)
        };
        UiSafe.Do(showButtonsCheckBox, () => showButtonsCheckBox.Content = T("Показывать кнопки уточнений в окне программы"));
        scopeParametersPanel.Children.Add(showButtonsCheckBox);
        AddSlider(scopeParametersPanel, "AnswerClarificationsOpacity", "Прозрачность кнопок:", 0.50, 0.05, 1.00, 0.05, false, false, false, HotkeyGestureTextBoxWidth, 220d, 56d, 8d, 0d, false);
        // The stored placement is normalized and written back before the combo box is created, so
        // the combo reads the normalized value rather than whatever the config held.
        _config.SetString("AnswerClarificationsPlacement", RuntimeConfiguration.NormalizeAnswerClarificationsPlacement(_config.GetString("AnswerClarificationsPlacement", "Center")));
        AddCombo(scopeParametersPanel, "AnswerClarificationsPlacement", "Позиция блока:", BuildAnswerClarificationPlacementOptions(), "Center", 210d, 130d, false, false);
        panel.Children.Add(Frame(scopeParametersPanel));

        StackPanel editorPanel = Vertical();
        var statusText = new TextBlock
        {
            MinHeight = 20,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        };

        var titleTextBox = new TextBox { Width = 130, MaxLength = AnswerClarificationModel.MaxTitleLength, HorizontalAlignment = HorizontalAlignment.Left };
        UiSafe.Do(titleTextBox, () => titleTextBox.Watermark = T("Название"));
        var promptTextBox = new TextBox { Width = 240, MaxLength = AnswerClarificationModel.MaxPromptTextLength, Margin = new Thickness(8, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        UiSafe.Do(promptTextBox, () => promptTextBox.Watermark = T("Текст запроса"));
        // This draft action is not added to hotkeyActions. It only holds the gesture typed for a
        // clarification that does not exist yet: the add handler copies its gestures onto the real
        // action and then clears them.
        var draftHotkeyAction = new HotkeyActionConfig
        {
            Category = "Уточнения",
            DisplayName = AnswerClarificationHotkeyActions.CreateDisplayName(string.Empty)
        };
        TextBox hotkeyTextBox = CreateHotkeyTextBox(draftHotkeyAction, hotkeyActions, 118, 28);
        hotkeyTextBox.Margin = new Thickness(8, 0, 0, 0);

        var addButton = new Button
        {
            Width = 32,
            Height = 28,
            Margin = new Thickness(8, 0, 0, 0)
        };
        UiSafe.Do(addButton, () => addButton.Content = "+");

        // Four columns (title, prompt, hotkey, add button) and two rows: labels in row 0, inputs
        // in row 1. The add button has no label, so column 3 of row 0 stays empty.
        var editorGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(0, 0, 0, 8)
        };

        var titleLabel = new TextBlock { FontWeight = FontWeight.Bold, Margin = new Thickness(0, 0, 0, 4) };
        UiSafe.Do(titleLabel, () => titleLabel.Text = T("Название"));
        editorGrid.Children.Add(titleLabel);

        var promptLabel = new TextBlock { FontWeight = FontWeight.Bold, Margin = new Thickness(8, 0, 0, 4) };
        UiSafe.Do(promptLabel, () => promptLabel.Text = T("Текст запроса"));
        Grid.SetColumn(promptLabel, 1);
        editorGrid.Children.Add(promptLabel);

        var hotkeyLabel = new TextBlock { FontWeight = FontWeight.Bold, Margin = new Thickness(8, 0, 0, 4) };
        UiSafe.Do(hotkeyLabel, () => hotkeyLabel.Text = T("Горячая клавиша"));
        Grid.SetColumn(hotkeyLabel, 2);
        editorGrid.Children.Add(hotkeyLabel);

        Grid.SetRow(titleTextBox, 1);
        editorGrid.Children.Add(titleTextBox);
        Grid.SetColumn(promptTextBox, 1);
        Grid.SetRow(promptTextBox, 1);
        editorGrid.Children.Add(promptTextBox);
        Grid.SetColumn(hotkeyTextBox, 2);
        Grid.SetRow(hotkeyTextBox, 1);
        editorGrid.Children.Add(hotkeyTextBox);
        Grid.SetColumn(addButton, 3);
        Grid.SetRow(addButton, 1);
        editorGrid.Children.Add(addButton);

        var listTitle = new TextBlock { FontWeight = FontWeight.Bold, Margin = new Thickness(0, 8, 0, 8) };
        UiSafe.Do(listTitle, () => listTitle.Text = T("Список уточнений"));

        StackPanel rows = Vertical();
        RefreshClarificationRows(rows, statusText, hotkeyActions);

        addButton.Click += (_, _) =>
        {
            // Both inputs are trimmed before validation, so surrounding spaces neither count
            // toward the length limits nor get stored; a title of only spaces trims to length zero
            // and is rejected.
            string title = (titleTextBox.Text ?? string.Empty).Trim();
            if (title.Length is < AnswerClarificationModel.MinTitleLength or > AnswerClarificationModel.MaxTitleLength)
            {
                ShowClarificationStatus(statusText, T("Название должно быть от 3 до 15 символов"), true);
                return;
            }

            string prompt = (promptTextBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(prompt) || prompt.Length > AnswerClarificationModel.MaxPromptTextLength)
            {
                ShowClarificationStatus(statusText, T("Текст запроса должен быть от 1 до 100 символов"), true);
                return;
            }

            // A hotkey is optional, so the duplicate check only runs when one was entered. On a
            // clash nothing is added, and the hotkey box is reset from the draft action, which
            // still holds its last accepted gesture.
            string hotkey = GetHotkeyText(draftHotkeyAction);
            if (!string.IsNullOrWhiteSpace(hotkey) && TryFindDuplicateHotkey(hotkeyActions, draftHotkeyAction, hotkey, out HotkeyActionConfig duplicateAction))
            {
                ShowClarificationStatus(statusText, FormatHotkeyDuplicateMessage(hotkey, duplicateAction), true);
                RestoreHotkeyTextBox(hotkeyTextBox, draftHotkeyAction);
                return;
            }

            var clarification = new Melvalin.Avalonia.Models.AnswerClarificationModel
            {
                Title = title,
                PromptText = prompt
            };
            // Normalization happens before the model is stored and before its hotkey action is
            // looked up, so the action is matched against the normalized clarification.
            clarification.Normalize();
            _answerClarifications.Add(clarification);
            HotkeyActionConfig action = GetOrAddClarificationHotkeyAction(clarification, hotkeyActions);
            // Gestures are trimmed on the way from the draft to the real action; the notification
            // below runs only if the result still has a keyboard or mouse gesture, so adding a
            // clarification without a hotkey sends none.
            action.Gesture = draftHotkeyAction.Gesture.Trim();
            action.MouseGesture = draftHotkeyAction.MouseGesture.Trim();
            if (!string.IsNullOrWhiteSpace(GetHotkeyText(action)))
            {
                NotifyHotkeysChanged(hotkeyActions);
            }

            UiSafe.Do(titleTextBox, () => titleTextBox.Text = string.Empty);
            UiSafe.Do(promptTextBox, () => promptTextBox.Text = string.Empty);
            // The draft's gestures are cleared along with the text boxes, so the next
            // clarification starts without the previous hotkey.
            draftHotkeyAction.Gesture = string.Empty;
            draftHotkeyAction.MouseGesture = string.Empty;
            UiSafe.Do(hotkeyTextBox, () => hotkeyTextBox.Text = string.Empty);
            // Rebuilding the rows also re-syncs the hotkey actions, so the new clarification
            // appears with its action attached.
            RefreshClarificationRows(rows, statusText, hotkeyActions);
            ShowClarificationStatus(statusText, T("Уточнение добавлено"), false);
        };

        editorPanel.Children.Add(editorGrid);
        editorPanel.Children.Add(statusText);
        editorPanel.Children.Add(listTitle);
        editorPanel.Children.Add(rows);
        panel.Children.Add(Frame(editorPanel));

        // The checkbox state and the clarification list reach the config only when the registered
        // save actions run; until then they exist only in the checkbox and in
        // _answerClarifications.
        _saveActions.Add(() =>
        {
            _config.SetBool("AnswerClarificationsEnabled", showButtonsCheckBox.IsChecked == true);
            SaveClarificationsToConfig();
            return null;
        });

        return panel;
    }

    /// <summary>
    /// Hotkey actions are synced before the rows are cleared, so actions whose clarification was
    /// removed or became invalid are dropped before anything is drawn. An empty list shows a hint
    /// instead of the header.
    /// </summary>
    private void RefreshClarificationRows(Panel rows, TextBlock statusText, List<HotkeyActionConfig> hotkeyActions)
    {
        SyncClarificationHotkeyActions(hotkeyActions);
        rows.Children.Clear();
        if (_answerClarifications.Count == 0)
        {
            var emptyText = new TextBlock { Margin = new Thickness(0, 6, 0, 0) };
            emptyText.Classes.Add("hint-text");
            UiSafe.Do(emptyText, () => emptyText.Text = T("Уточнения пока не добавлены"));
            rows.Children.Add(emptyText);
            return;
        }

        rows.Children.Add(BuildClarificationHeader());

        for (int index = 0; index < _answerClarifications.Count; index++)
        {
            // Each row receives its position in the current list; the order control and the delete
            // handler act on that index.
            rows.Children.Add(BuildClarificationRow(index, rows, statusText, hotkeyActions));
        }
    }

    private Grid BuildClarificationHeader()
    {
        // Uses the same column widths as BuildClarificationRow so the headings line up with the
        // row cells; the last column, above the delete buttons, has no heading.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("64,130,*,150,32"),
            Margin = new Thickness(0, 0, 0, 4)
        };

        var orderText = new TextBlock { FontWeight = FontWeight.Bold, TextAlignment = TextAlignment.Center };
        UiSafe.Do(orderText, () => orderText.Text = T("Порядок"));
        header.Children.Add(orderText);

        var title = new TextBlock { FontWeight = FontWeight.Bold, Margin = new Thickness(12, 0, 0, 0) };
        UiSafe.Do(title, () => title.Text = T("Название"));
        Grid.SetColumn(title, 1);
        header.Children.Add(title);

        var prompt = new TextBlock { FontWeight = FontWeight.Bold, Margin = new Thickness(8, 0, 0, 0) };
        UiSafe.Do(prompt, () => prompt.Text = T("Текст запроса"));
        Grid.SetColumn(prompt, 2);
        header.Children.Add(prompt);

        var hotkey = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Center
        };
        UiSafe.Do(hotkey, () => hotkey.Text = T("Горячая клавиша"));
        Grid.SetColumn(hotkey, 3);
        header.Children.Add(hotkey);

        return header;
    }

    private Grid BuildClarificationRow(int index, Panel rows, TextBlock statusText, List<HotkeyActionConfig> hotkeyActions)
    {
        Melvalin.Avalonia.Models.AnswerClarificationModel clarification = _answerClarifications[index];
        // GetOrAddClarificationHotkeyAction creates an action if none exists, so every row has an
        // action for its hotkey editor to edit.
        HotkeyActionConfig action = GetOrAddClarificationHotkeyAction(clarification, hotkeyActions);
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("64,130,*,150,32"),
            Margin = new Thickness(0, 0, 0, 4)
        };

        row.Children.Add(CreateClarificationOrderControl(index, rows, statusText, hotkeyActions));

        var title = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        UiSafe.Do(title, () => title.Text = clarification.Title);
        Grid.SetColumn(title, 1);
        row.Children.Add(title);

        var prompt = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        UiSafe.Do(prompt, () => prompt.Text = clarification.PromptText);
        Grid.SetColumn(prompt, 2);
        row.Children.Add(prompt);

        Grid hotkeyEditor = BuildClarificationHotkeyEditor(action, hotkeyActions);
        Grid.SetColumn(hotkeyEditor, 3);
        row.Children.Add(hotkeyEditor);

        Button deleteButton = CreateClarificationDeleteButton();
        // The index captured here is only valid for the list as it was when this row was built. It
        // stays correct because this handler rebuilds every row after removing an entry, which
        // gives each new row a fresh index. The hotkey action is removed first, while the
        // clarification is still known, then the list entry, and listeners are notified before the
        // redraw.
        deleteButton.Click += (_, _) =>
        {
            RemoveClarificationHotkeyAction(clarification, hotkeyActions);
            _answerClarifications.RemoveAt(index);
            NotifyHotkeysChanged(hotkeyActions);
            RefreshClarificationRows(rows, statusText, hotkeyActions);
            ShowClarificationStatus(statusText, T("Уточнение удалено"), false);
        };
        Grid.SetColumn(deleteButton, 4);
        row.Children.Add(deleteButton);

        return row;
    }

    private Button CreateClarificationDeleteButton()
    {
        // Inside the Melvalin.Avalonia namespace, a bare "Avalonia." would resolve to
        // Melvalin.Avalonia, so the library type is qualified from global.
        var icon = new global::Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(CrossIconPathData),
            Width = 11,
            Height = 11,
            Stretch = Stretch.Uniform
        };
        // The fill comes from the foreground colour of the configured theme (default Light), so
        // the cross matches the window's text colour.
        icon.Classes.Add("header-path-icon");
        icon.Fill = ApplicationThemeService.CreateBrush(
            ApplicationThemeService.GetPalette(_config.GetString("Theme", "Light")).Foreground,
            "#000000");
        // With hit testing off, clicks on the icon fall through to the button underneath.
        icon.IsHitTestVisible = false;
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;

        var deleteButton = new Button
        {
            Width = 28,
            Height = 24,
            Padding = new Thickness(0),
            Content = icon
        };
        return deleteButton;
    }

    private Grid BuildClarificationHotkeyEditor(HotkeyActionConfig action, IReadOnlyList<HotkeyActionConfig> hotkeyActions)
    {
        var editor = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Reuses the same hotkey text box factory as the add editor, but at 130 by 24 to fit the
        // row's 150-wide hotkey column.
        TextBox hotkeyTextBox = CreateHotkeyTextBox(action, hotkeyActions, 130, 24);
        editor.Children.Add(hotkeyTextBox);
        return editor;
    }

    /// <summary>
    /// Gives every valid clarification exactly one hotkey action, creating it if missing, and
    /// deletes clarification actions that no longer have a valid clarification. Invalid
    /// clarifications are skipped, so they get no action, and any action they already had is
    /// removed below.
    /// </summary>
    private void SyncClarificationHotkeyActions(List<HotkeyActionConfig> actions)
    {
        // Ids are compared ignoring case, so an action whose id differs from the active one only
        // in letter case is kept rather than deleted.
        var activeActionIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Melvalin.Avalonia.Models.AnswerClarificationModel clarification in _answerClarifications)
        {
            clarification.Normalize();
            if (!clarification.IsValid())
            {
                continue;
            }

            HotkeyActionConfig action = GetOrAddClarificationHotkeyAction(clarification, actions);
            activeActionIds.Add(action.Id);
        }

        // Only actions that IsActionId recognises as clarification actions can be removed; every
        // other hotkey action in the list is left alone. Listeners are notified only if at least
        // one action was actually removed.
        if (actions.RemoveAll(action => AnswerClarificationHotkeyActions.IsActionId(action.Id) && !activeActionIds.Contains(action.Id)) > 0)
        {
            NotifyHotkeysChanged(actions);
        }
    }

    /// <summary>
    /// The first value of each option is the string stored under AnswerClarificationsPlacement; the
    /// second is the label shown in the combo box.
    /// </summary>
    private static IReadOnlyList<Option> BuildAnswerClarificationPlacementOptions()
    {
        return new[]
        {
            new Option("Left", "Слева"),
            new Option("Center", "Центр"),
            new Option("Right", "Справа")
        };
    }
}
