/*
 * Supplies the settings window's height through an interface, so each platform implementation can
 * return its own value.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Threading;

namespace Melvalin.Avalonia.Views
{
    interface ISettingsWindowPlatformMetrics
    {
        double WindowHeight { get; }
    }
}
