using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// The assistant templates of the settings' "Templates" section: the list from the config, and
/// buttons that open the template editor to add, edit or delete one. Changes go into the given
/// config, which the settings window saves.
/// </summary>
internal sealed class AssistantTemplatesSettingsControl : StackPanel
{
    private const string ListKey = "Templates";
    private const string IndexKey = "SelectedAssistantTemplateIndex";
    private readonly JsonConfigStore _config;
    private readonly Window _owner;
    private readonly ListBox _list = new() { MinHeight = 120, MaxHeight = 260 };

    public AssistantTemplatesSettingsControl(JsonConfigStore config, Window owner)
    {
        _config = config;
        _owner = owner;
        Spacing = 8;

        var addButton = new Button { Content = ChatWindow.Localization.TranslationManager.TranslateUiText("Добавить") };
        var editButton = new Button { Content = ChatWindow.Localization.TranslationManager.TranslateUiText("Изменить") };
        addButton.Click += async (_, _) => await EditAsync(null);
        editButton.Click += async (_, _) => await EditAsync(_list.SelectedIndex);
        _list.DoubleTapped += async (_, _) => await EditAsync(_list.SelectedIndex);

        Children.Add(_list);
        Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 4, 0, 0),
            Children = { addButton, editButton }
        });
        Refresh();
    }

    /// <summary>
    /// Opens the editor for the template at index, or for a new one when index is null; a save
    /// replaces or appends it, a delete removes it.
    /// </summary>
    internal async Task EditAsync(int? index)
    {
        var templates = _config.GetList<TemplateModel>(ListKey);
        if (index is { } i && (i < 0 || i >= templates.Count))
            return;

        var editor = new TemplateEditorWindow(index is { } at ? templates[at] : null);
        if (!await editor.ShowDialog<bool>(_owner))
            return;

        if (editor.DeleteRequested && index is { } removed)
        {
            templates.RemoveAt(removed);
            var selected = _config.GetInt(IndexKey, 0);
            if (selected >= templates.Count || selected > removed)
                _config.SetInt(IndexKey, Math.Max(0, selected - 1));
        }
        else if (editor.Result is { } result)
        {
            if (index is { } replaced)
                templates[replaced] = result;
            else
                templates.Add(result);
            TemplateUtils.ScheduleSttPromptProcessing(result);
        }

        _config.SetList(ListKey, templates);
        Refresh();
    }

    private void Refresh()
    {
        _list.ItemsSource = _config.GetList<TemplateModel>(ListKey).Select(t => t.Name).ToList();
    }
}
