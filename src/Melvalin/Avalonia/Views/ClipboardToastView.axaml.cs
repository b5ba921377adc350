/*
 * Shows a short message at the top center of its parent and hides it again after three seconds.
 * Each public show method builds a message string and hands it to Show, which sets the text, makes
 * the border visible and restarts the one DispatcherTimer. The timer's tick runs HideToast, which
 * stops the timer so it fires only once per showing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Melvalin.Avalonia.Services;
using System;

namespace Melvalin.Avalonia.Views;

public sealed class ClipboardToastView : Border
{
    private static readonly TimeSpan VisibleDuration = TimeSpan.FromSeconds(3);
    private readonly TextBlock _messageText;
    private readonly DispatcherTimer _timer;

    public ClipboardToastView()
    {
        _timer = new DispatcherTimer { Interval = VisibleDuration };
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Top;
        Margin = new Thickness(0, 20, 0, 0);
        Padding = new Thickness(14, 8);
        MinWidth = 240;
        MaxWidth = 360;
        CornerRadius = new CornerRadius(8);
        Background = new SolidColorBrush(Color.Parse("#E610172A"));
        BorderBrush = ApplicationThemeService.CreateConfiguredBorderBrush();
        BorderThickness = new Thickness(1);
        IsVisible = false;
        // Pointer input passes through to whatever lies beneath the toast.
        IsHitTestVisible = false;

        _messageText = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Child = _messageText;

        _timer.Tick += (_, _) => HideToast();
        // Stopping here keeps a pending tick from running HideToast after the view has left the
        // visual tree.
        DetachedFromVisualTree += (_, _) => _timer.Stop();
    }

    internal string MessageText => _messageText.Text;

    public void ShowCopied()
    {
        Show("Сообщение скопировано в буфер обмена");
    }

    public void ShowImageCopied()
    {
        Show("Изображение скопировано в буфер обмена");
    }

    public void ShowModelChanged(string aiModel, string aiModelEffort)
    {
        // A null or whitespace effort adds nothing, so ("m", " ") ends in "m", while ("m", "high")
        // ends in "m / high".
        Show("Модель ИИ: " + aiModel + (string.IsNullOrWhiteSpace(aiModelEffort) ? string.Empty : " / " + aiModelEffort));
    }

    private void Show(string message)
    {
        UiSafe.Do(this, () =>
        {
            _messageText.Text = message;
            IsVisible = true;
            // Stopping before starting resets the countdown, so a message shown while another is
            // visible gets the full three seconds.
            _timer.Stop();
            _timer.Start();
        });
    }

    private void HideToast()
    {
        UiSafe.Do(this, () =>
        {
            _timer.Stop();
            IsVisible = false;
        });
    }
}
