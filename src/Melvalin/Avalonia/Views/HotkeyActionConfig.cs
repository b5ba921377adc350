namespace Melvalin.Avalonia.Views;

/// <summary>
/// One hotkey action: its id, where settings list it, and the key and mouse gestures bound to it
/// (gesture text as HotkeyGestureMatcher reads it, e.g. "Ctrl+Shift+S").
/// </summary>
internal sealed class HotkeyActionConfig
{
    public HotkeyActionConfig()
    {
    }

    public HotkeyActionConfig(string id, string category, string displayName, string gesture)
    {
        Id = id;
        Category = category;
        DisplayName = displayName;
        Gesture = gesture;
    }

    public string Id { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Gesture { get; set; } = string.Empty;
    public string MouseGesture { get; set; } = string.Empty;
    public int DefaultIndex { get; set; }
}
