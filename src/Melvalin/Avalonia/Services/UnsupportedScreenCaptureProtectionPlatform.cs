/*
 * Screen-capture protection stub that reports itself unsupported. Its apply methods return without
 * acting or throwing, and removal and style queries return false with zeroed outputs.
 */
using Avalonia.Controls;

namespace Melvalin.Avalonia.Services;

internal sealed class UnsupportedScreenCaptureProtectionPlatform : IScreenCaptureProtectionPlatform
{
    public bool IsSupported => false;

    public void ApplyOrThrow(Window window)
    {
    }

    public void ApplyOrThrow(TopLevel topLevel)
    {
    }

    public void ApplyHandleOrThrow(nint handle)
    {
    }

    public bool TryRemove(Window window)
    {
        return false;
    }

    public bool TryGetLayeredStyle(Window window, out bool hasLayeredStyle, out long extendedStyle)
    {
        hasLayeredStyle = false;
        extendedStyle = 0;
        return false;
    }
}
