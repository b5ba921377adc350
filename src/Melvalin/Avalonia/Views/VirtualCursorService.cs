using System;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Stand-in for the drawn cursor that replaces the hidden real one under cursor protection on
/// macOS. Cursor protection is not available on this platform, so there is nothing to draw.
/// </summary>
internal sealed class VirtualCursorService : IDisposable
{
    public void Dispose()
    {
    }
}
