using System.Runtime.InteropServices;
using Avalonia.Input;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Modifier keys held right now, read with GetAsyncKeyState so the answer does not depend on which
/// window has focus.
/// </summary>
internal static class WindowsKeyboardModifierState
{
    /// <summary>
    /// The generic Shift, Control and Menu codes cover both left and right keys. The Windows keys
    /// have no generic code, so both are checked.
    /// </summary>
    private const int VkShift = 0x10;
    private const int VkControl = 0x11;
    private const int VkMenu = 0x12;
    private const int VkLeftWin = 0x5B;
    private const int VkRightWin = 0x5C;

    public static KeyModifiers GetCurrentModifiers()
    {
        try
        {
            var modifiers = KeyModifiers.None;
            if (IsDown(VkShift)) modifiers |= KeyModifiers.Shift;
            if (IsDown(VkControl)) modifiers |= KeyModifiers.Control;
            if (IsDown(VkMenu)) modifiers |= KeyModifiers.Alt;
            if (IsDown(VkLeftWin) || IsDown(VkRightWin)) modifiers |= KeyModifiers.Meta;
            return modifiers;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return KeyModifiers.None;
        }
    }

    /// <summary>
    /// The high bit (0x8000) means the key is down now. The low bit is ignored.
    /// </summary>
    private static bool IsDown(int virtualKey) => (GetAsyncKeyState(virtualKey) & 0x8000) != 0;

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);
}
