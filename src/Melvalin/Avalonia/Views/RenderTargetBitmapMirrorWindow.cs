using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// A picture of the source window, shown in its place while the source is parked off-screen for
/// cursor protection.
/// </summary>
internal sealed class RenderTargetBitmapMirrorWindow : Window
{
    private readonly Window _source;
    private readonly Image _image = new() { Stretch = Stretch.None };

    public RenderTargetBitmapMirrorWindow(Window source)
    {
        _source = source;
        WindowDecorations = WindowDecorations.None;
        ShowInTaskbar = false;
        // Showing or moving the mirror does not take activation.
        ShowActivated = false;
        Topmost = source.Topmost;
        Background = Brushes.Transparent;
        Content = _image;
    }

    public void UpdateFromSource(PixelPoint position)
    {
        var size = _source.Bounds.Size;
        if (size.Width <= 0 || size.Height <= 0)
            return;

        var scaling = _source.RenderScaling;
        // Pixel size is the DIP size times scaling, at least 1 each way. For example, 400×300 at
        // scaling 1.5 gives 600×450 pixels at 144 DPI, which still displays at 400×300.
        var bitmap = new RenderTargetBitmap(
            new PixelSize(Math.Max(1, (int)(size.Width * scaling)), Math.Max(1, (int)(size.Height * scaling))),
            new Vector(96 * scaling, 96 * scaling));
        bitmap.Render(_source);
        (_image.Source as IDisposable)?.Dispose();
        _image.Source = bitmap;
        Width = size.Width;
        Height = size.Height;
        Position = position;
    }

    protected override void OnClosed(EventArgs e)
    {
        (_image.Source as IDisposable)?.Dispose();
        base.OnClosed(e);
    }
}
