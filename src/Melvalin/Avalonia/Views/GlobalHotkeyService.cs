using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Runs hotkey actions by id. Keys pressed in the program's windows are matched here; a system-wide
/// keyboard hook is a Windows feature and is not installed on this platform, so the capture
/// callbacks are kept for the host that provides one.
/// </summary>
internal sealed class GlobalHotkeyService : IDisposable
{
    private readonly Func<string, Task> _execute;
    private List<HotkeyActionConfig> _actions = [];

    public GlobalHotkeyService(Func<string, Task> execute)
    {
        _execute = execute;
    }

    public Func<bool>? IsKeyboardCaptureActive { get; set; }
    public Func<int, bool>? KeyboardCaptureKeyDown { get; set; }
    public Action<int, int>? GlobalMouseDown { get; set; }
    public Action<int, int>? GlobalLeftMouseUp { get; set; }

    public void Reload()
    {
        Reload(HotkeysConfigStore.Load());
    }

    public void Reload(IReadOnlyList<HotkeyActionConfig> actions)
    {
        _actions = actions.Where(x => !string.IsNullOrWhiteSpace(x.Gesture)).ToList();
        LogHelper.Log($"[Hotkeys] Loaded {_actions.Count} hotkeys");
    }

    public bool TryHandleLocalKey(KeyEventArgs e)
    {
        // While the question line captures the keyboard, its keys are text, not hotkeys.
        if (IsKeyboardCaptureActive?.Invoke() == true)
            return false;

        var action = _actions.FirstOrDefault(x => HotkeyGestureMatcher.Matches(e, x.Gesture));
        if (action == null)
            return false;

        LogHelper.Log("[UserAction] Hotkey pressed: " + action.Id);
        SafeTask.FireAndForget(() => _execute(action.Id), "Hotkey " + action.Id);
        return true;
    }

    public void Dispose()
    {
        _actions = [];
    }
}
