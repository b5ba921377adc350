/*
 * Applies capture protection to a window, top level or native handle, removes it from a window,
 * and reports the window's layered-style state.
 */
using Avalonia.Controls;

namespace Melvalin.Avalonia.Services;

interface IScreenCaptureProtectionPlatform
{
    bool IsSupported { get; }

    void ApplyOrThrow(Window window);

    void ApplyOrThrow(TopLevel topLevel);

    void ApplyHandleOrThrow(nint handle);

    bool TryRemove(Window window);

    bool TryGetLayeredStyle(Window window, out bool hasLayeredStyle, out long extendedStyle);
}
