/*
 * Single platform hook that focuses a given Avalonia window.
 */
using Avalonia.Controls;

namespace Melvalin.Avalonia.Services;

interface IWindowFocusRestorePlatform
{
    void Focus(Window window);
}
