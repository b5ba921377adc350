/*
 * Applies an opacity value to a window through a platform hook.
 */
using Avalonia.Controls;

namespace Melvalin.Avalonia.Services;

interface IWindowOpacityPlatform
{
    void Apply(Window window, double opacity);
}
