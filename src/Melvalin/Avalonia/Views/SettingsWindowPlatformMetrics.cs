/*
 * Picks the metrics implementation: the Mac variant on macOS, and the default variant on every
 * other operating system.
 */
using System;

namespace Melvalin.Avalonia.Views
{
    internal static class SettingsWindowPlatformMetrics
    {
        public static ISettingsWindowPlatformMetrics Create()
        {
            if (OperatingSystem.IsMacOS())
            {
                return new MacSettingsWindowPlatformMetrics();
            }

            return new DefaultSettingsWindowPlatformMetrics();
        }
    }
}
