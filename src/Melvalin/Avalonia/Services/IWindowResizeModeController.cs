/*
 * Turns window resizing on or off with a single flag.
 */
namespace Melvalin.Avalonia.Services;

interface IWindowResizeModeController
{
    void SetEnabled(bool enabled);
}
