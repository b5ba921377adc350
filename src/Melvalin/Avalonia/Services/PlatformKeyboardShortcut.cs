/*
 * Decides whether the modifiers include the main command key: on macOS either Meta or Control
 * counts, elsewhere only Control.
 */
using Avalonia.Input;

namespace Melvalin.Avalonia.Services;

internal static class PlatformKeyboardShortcut
{
    public static bool IsPrimaryCommandModifier(KeyModifiers modifiers)
        => OperatingSystem.IsMacOS()
            ? modifiers.HasFlag(KeyModifiers.Meta) || modifiers.HasFlag(KeyModifiers.Control)
            : modifiers.HasFlag(KeyModifiers.Control);
}
