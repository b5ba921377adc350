using Avalonia;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// A diagram in the chat that the main window pans and zooms from forwarded pointer input
/// (points relative to the diagram control).
/// </summary>
internal interface IDiagramPanZoomView
{
    bool TryBeginPan(Point point);

    void ContinuePan(Point point);

    void EndPan();

    bool TryHandleWheel(Point point, int delta);
}

/// <summary>
/// A diagram in the chat that highlights what the forwarded pointer is over.
/// </summary>
internal interface IDiagramHoverView
{
    void UpdatePointerHover(Point point);

    void ClearPointerHover();
}
