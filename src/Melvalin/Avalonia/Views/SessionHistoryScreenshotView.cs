/*
 * Shows a screenshot file as a clickable thumbnail and reports user actions through two events
 * that carry the file path. A left click requests opening the file and a right press requests
 * copying it. If the file cannot be opened or decoded, the error is logged and placeholder text is
 * shown instead; there is no button then, so neither event can fire. The decoded bitmap is
 * released when the control leaves the visual tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Melvalin.Avalonia.Services;
using System.IO;

namespace Melvalin.Avalonia.Views;

internal sealed class SessionHistoryScreenshotView : Border, IDisposable
{
    private readonly string _filePath;
    private global::Avalonia.Media.Imaging.Bitmap? _thumbnail;
    private bool _disposed;

    public event Action<string>? ScreenshotRequested;
    public event Action<string>? ScreenshotCopyRequested;

    public SessionHistoryScreenshotView(string filePath)
    {
        _filePath = filePath;
        HorizontalAlignment = HorizontalAlignment.Center;
        MaxWidth = 980;

        try
        {
            using FileStream stream = File.OpenRead(filePath);
            // Decoding straight to 960 pixels wide limits memory use for large screenshots. The
            // stream is needed only for this call and is closed when the try block ends.
            _thumbnail = global::Avalonia.Media.Imaging.Bitmap.DecodeToWidth(stream, 960, BitmapInterpolationMode.HighQuality);
            Button imageButton = new()
            {
                Padding = new global::Avalonia.Thickness(0),
                BorderThickness = new global::Avalonia.Thickness(1),
                BorderBrush = ApplicationThemeService.CreateConfiguredBorderBrush(),
                Background = new SolidColorBrush(global::Avalonia.Media.Color.FromArgb(18, 0, 0, 0)),
                CornerRadius = new CornerRadius(12),
                HorizontalAlignment = HorizontalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                MaxWidth = 980,
                Content = new Image
                {
                    Source = _thumbnail,
                    Stretch = global::Avalonia.Media.Stretch.Uniform,
                    MaxHeight = 520,
                    MaxWidth = 960
                }
            };
            imageButton.Click += (_, _) => ScreenshotRequested?.Invoke(_filePath);
            imageButton.PointerPressed += (_, e) =>
            {
                // Only the right button is handled here; other presses fall through, so the normal
                // Click path still works.
                if (!e.GetCurrentPoint(imageButton).Properties.IsRightButtonPressed)
                {
                    return;
                }

                // Marked as handled so the right press does not reach other handlers after the
                // copy request.
                e.Handled = true;
                ScreenshotCopyRequested?.Invoke(_filePath);
            };
            Child = imageButton;
        }
        catch (Exception ex)
        {
            LogHelper.Log($"Session history screenshot load failed: {ex.Message}", ex);
            TextBlock unavailableText = new()
            {
                Margin = new global::Avalonia.Thickness(24),
                Foreground = new SolidColorBrush(global::Avalonia.Media.Color.Parse("#94A3B8")),
                HorizontalAlignment = HorizontalAlignment.Center,
                Text = "Скриншот недоступен"
            };
            UiSafe.Do(unavailableText, () => unavailableText.Text = "Скриншот недоступен");
            Child = unavailableText;
        }

        // Ties the bitmap's lifetime to the control's presence in the visual tree.
        DetachedFromVisualTree += (_, _) => Dispose();
    }

    public void Dispose()
    {
        // The flag makes repeated calls do nothing, such as a detach that follows an explicit
        // Dispose.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _thumbnail?.Dispose();
        _thumbnail = null;
    }
}
