using System.Runtime.InteropServices;
using Avalonia.Input;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Modifier keys held right now, read from the macOS event system rather than from window input.
/// </summary>
internal static class MacKeyboardModifierState
{
    private const int CombinedSessionState = 0;
    private const ulong ShiftMask = 0x20000;
    private const ulong ControlMask = 0x40000;
    private const ulong AlternateMask = 0x80000;
    private const ulong CommandMask = 0x100000;

    /// <summary>
    /// Each mask is tested on its own, so any combination is reported. Without the CoreGraphics
    /// library or entry point, as off macOS, the result is None rather than an exception.
    /// </summary>
    public static KeyModifiers GetCurrentModifiers()
    {
        try
        {
            // The combined session state counts keys held anywhere in the session, not only in
            // this app's windows.
            var flags = CGEventSourceFlagsState(CombinedSessionState);
            var modifiers = KeyModifiers.None;
            if ((flags & ShiftMask) != 0) modifiers |= KeyModifiers.Shift;
            if ((flags & ControlMask) != 0) modifiers |= KeyModifiers.Control;
            if ((flags & AlternateMask) != 0) modifiers |= KeyModifiers.Alt;
            if ((flags & CommandMask) != 0) modifiers |= KeyModifiers.Meta;
            return modifiers;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return KeyModifiers.None;
        }
    }

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    private static extern ulong CGEventSourceFlagsState(int stateId);
}
