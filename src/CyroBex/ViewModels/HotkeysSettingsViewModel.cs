/*
 * Loads the saved hotkey actions into an observable collection that a settings view can bind to
 * and edit, and writes that same collection back on save.
 */
using System.Collections.ObjectModel;
using CyroBex.Models;
using CyroBex.Services;

namespace CyroBex.ViewModels;

public class HotkeysSettingsViewModel : ViewModelBase
{
    public ObservableCollection<HotkeyAction> Actions { get; }

    public HotkeysSettingsViewModel()
    {
        var list = HotkeysConfig.Load().ToList();
        Actions = new ObservableCollection<HotkeyAction>(list);
    }

    public async Task SaveAsync()
    {
        await HotkeysConfig.SaveAsync(Actions);
    }
}
