/*
 * Tints the button's background with its accent color as the pointer moves over, presses and
 * leaves it. Hover applies a lighter alpha (0x59), a left press a stronger one (0x7A), and exit
 * restores a transparent brush. A new AccentColor shows only at the next pointer event that calls
 * ApplyAccent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Melvalin.Avalonia.Controls
{
    public sealed class AccentIconButton : Button
    {
        public static readonly StyledProperty<Color> AccentColorProperty =
            AvaloniaProperty.Register<AccentIconButton, Color>(
                nameof(AccentColor),
                defaultValue: Color.Parse("#8BEB65"));

        public Color AccentColor
        {
            get => GetValue(AccentColorProperty);
            set => SetValue(AccentColorProperty, value);
        }

        protected override void OnPointerEntered(PointerEventArgs e)
        {
            base.OnPointerEntered(e);
            ApplyAccent(0x59);
        }

        protected override void OnPointerExited(PointerEventArgs e)
        {
            base.OnPointerExited(e);
            Background = Brushes.Transparent;
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                ApplyAccent(0x7A);
            }
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            // Release goes back to the hover tint only while the pointer is still over the button.
            if (IsPointerOver)
            {
                ApplyAccent(0x59);
            }
        }

        protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
        {
            base.OnPointerCaptureLost(e);
            // If capture is lost while the pointer is still over the button, the current tint is
            // kept.
            if (!IsPointerOver)
            {
                Background = Brushes.Transparent;
            }
        }

        private void ApplyAccent(byte alpha)
        {
            // Any alpha in AccentColor is dropped; only its R, G and B carry over.
            Color accent = AccentColor;
            Background = new SolidColorBrush(Color.FromArgb(alpha, accent.R, accent.G, accent.B));
        }
    }
}
