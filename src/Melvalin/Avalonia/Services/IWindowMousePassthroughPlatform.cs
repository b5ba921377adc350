/*
 * Toggles mouse passthrough on a window and returns a bool result.
 */
using Avalonia.Controls;

namespace Melvalin.Avalonia.Services
{
    interface IWindowMousePassthroughPlatform
    {
        bool SetEnabled(Window window, bool enabled);
    }
}
