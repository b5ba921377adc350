/*
 * Reads the keyboard modifiers held right now, using the macOS or Windows reader, and returns None
 * on any other platform.
 */
using Avalonia.Input;

namespace Melvalin.Avalonia.Services;

internal static class PlatformKeyboardModifierState
{
    public static KeyModifiers GetCurrentModifiers()
        => OperatingSystem.IsMacOS()
            ? MacKeyboardModifierState.GetCurrentModifiers()
            : OperatingSystem.IsWindows()
                ? WindowsKeyboardModifierState.GetCurrentModifiers()
                : KeyModifiers.None;
}
