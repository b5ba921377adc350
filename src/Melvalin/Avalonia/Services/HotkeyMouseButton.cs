/*
 * Mouse buttons for hotkeys, with None as the zero default value.
 */
namespace Melvalin.Avalonia.Services
{
    enum HotkeyMouseButton
    {
        None,
        Middle,
        XButton1,
        XButton2,
    }
}
