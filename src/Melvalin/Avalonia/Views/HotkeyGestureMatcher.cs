using System;
using System.Linq;
using Avalonia.Input;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Compares a key press with gesture text such as "Ctrl+Shift+S"; "Cmd" stands for the Meta key.
/// </summary>
internal static class HotkeyGestureMatcher
{
    public static bool Matches(KeyEventArgs e, string? gesture)
    {
        if (string.IsNullOrWhiteSpace(gesture))
            return false;

        var parts = gesture.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var modifiers = KeyModifiers.None;
        Key? key = null;
        foreach (var part in parts)
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl":
                case "control":
                    modifiers |= KeyModifiers.Control;
                    break;
                case "shift":
                    modifiers |= KeyModifiers.Shift;
                    break;
                case "alt":
                case "option":
                    modifiers |= KeyModifiers.Alt;
                    break;
                case "cmd":
                case "win":
                case "meta":
                    modifiers |= KeyModifiers.Meta;
                    break;
                default:
                    if (!TryParseKey(part, out var parsed))
                        return false;
                    key = parsed;
                    break;
            }
        }

        return key == e.Key && modifiers == e.KeyModifiers;
    }

    private static bool TryParseKey(string text, out Key key)
    {
        if (text.Length == 1 && char.IsDigit(text[0]))
            text = "D" + text;

        return Enum.TryParse(text, true, out key) && Enum.GetValues<Key>().Contains(key);
    }
}
