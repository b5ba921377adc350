/*
 * Keeps an observable list of prompt summaries for binding, and reads or writes the selected
 * prompt id in the cached configuration. LoadPromptsAsync refills the list in place, so bound
 * views see one Clear followed by one Add per item. Errors are logged and rethrown to the caller.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CyroBex.Models;
using CyroBex.Services;
using CyroBex.Utils;

namespace CyroBex.ViewModels.MainWindow;

public class PromptsProcessor
{
    private readonly PromptService _promptService;
    
    public ObservableCollection<PromptSummary> Prompts { get; } = new();
    
    public PromptsProcessor(PromptService promptService)
    {
        _promptService = promptService;
    }

    public async Task LoadPromptsAsync()
    {
        try
        {
            Logger.Info("Загрузка списка промптов");
            var prompts = await _promptService.GetPromptSummariesAsync();
            Prompts.Clear();
            foreach (var prompt in prompts)
            {
                Prompts.Add(prompt);
            }
            Logger.Info($"Загружено промптов: {Prompts.Count}");
        }
        catch (Exception ex)
        {
            Logger.Error($"Ошибка загрузки промптов", ex);
            throw;
        }
    }
    
    public async Task<long?> LoadSelectedPromptIdAsync()
    {
        try
        {
            // Reads the cached configuration without awaiting anything, so the method completes
            // synchronously even though it returns a task.
            var config = ConfigManager.GetCached();
            return config.SelectedPromptId;
        }
        catch (Exception ex)
        {
            Logger.Error($"Ошибка загрузки конфигурации", ex);
            throw;
        }
    }

    public PromptSummary? FindById(long id)
    {
        // Linear search that returns null when no prompt has this id.
        return Prompts.FirstOrDefault(p => p.Id == id);
    }
    
    public async Task SaveSelectedPromptAsync(long? promptId)
    {
        // A null promptId clears the selection; the cached configuration is sent back with only
        // this field set here.
        var currentConfig = ConfigManager.GetCached();
        currentConfig.SelectedPromptId = promptId;
        await ConfigManager.UpdateConfigAsync(currentConfig);
    }
}
