using System.Linq;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// The assistant template picked in the main window, from the runtime configuration; a pick is
/// saved as SelectedAssistantTemplateIndex.
/// </summary>
internal sealed class RuntimeTemplateProvider : ITemplateProvider
{
    private RuntimeConfiguration _config;

    public RuntimeTemplateProvider(RuntimeConfiguration config)
    {
        _config = config;
    }

    public void UpdateConfig(RuntimeConfiguration config)
    {
        _config = config;
    }

    public void SelectTemplate(int index)
    {
        // Out-of-range indexes are ignored, leaving both the current pick and the saved setting
        // unchanged.
        if (index < 0 || index >= _config.Templates.Count)
            return;

        _config.SelectedAssistantTemplateIndex = index;
        AppState.Config.SetInt(nameof(RuntimeConfiguration.SelectedAssistantTemplateIndex), index);
        AppState.Config.Save();
    }

    public TemplateModel GetSelectedTemplateModel()
    {
        // A stale saved index falls back to the first template, and an empty list falls back to a
        // new TemplateModel, so this never returns null.
        return _config.Templates.ElementAtOrDefault(_config.SelectedAssistantTemplateIndex)
               ?? _config.Templates.FirstOrDefault()
               ?? new TemplateModel();
    }
}
