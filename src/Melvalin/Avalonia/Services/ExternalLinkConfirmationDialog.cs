/*
 * Shows a borderless, topmost dialog that asks whether to open a statistics link in the browser,
 * and returns true only when the user confirms. The Open, Cancel and title-bar close buttons, plus
 * Enter and Escape, all go through one local close function that records the answer before closing
 * the window. With an owner, the window runs as a modal dialog through OwnedDialogHelper and its
 * close value becomes the answer. Without one, it is shown modeless and a TaskCompletionSource
 * completes with the recorded answer when the window closes. Colors come from the palette of the
 * configured theme.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Melvalin.Avalonia.Views;
using ChatWindow.Localization;

namespace Melvalin.Avalonia.Services
{
    internal static class ExternalLinkConfirmationDialog
    {
        public static async Task<bool> ConfirmOpenAsync(Window owner)
        {
            // Starts as false, so in the ownerless path any close that does not go through the
            // Open action or Enter yields false.
            var result = false;
            // Falls back to the "Light" palette when no Theme setting is stored.
            var palette = ApplicationThemeService.GetPalette(AppState.Config.GetString("Theme", "Light"));
            var closeButton = CreateCloseButton();

            var openButton = new Button
            {
                Content = T("Открыть"),
                Width = 90,
                Height = 26
            };

            var cancelButton = new Button
            {
                Content = Tr("cancel"),
                Width = 90,
                Height = 26,
                Margin = new Thickness(0, 0, 6, 0)
            };

            var title = T("Открыть ссылку?");
            var titleBar = new Grid
            {
                Height = 28,
                Background = ApplicationThemeService.CreateBrush(palette.HeaderBackground),
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            titleBar.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = ApplicationThemeService.CreateBrush(palette.Foreground),
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            // The close button takes the Auto column at the right, and the title text fills the
            // star column.
            Grid.SetColumn(closeButton, 1);
            titleBar.Children.Add(closeButton);

            var content = new StackPanel
            {
                Margin = new Thickness(14),
                Spacing = 12
            };
            content.Children.Add(new TextBlock
            {
                Text = T("Ссылка на статистику будет открыта в браузере."),
                TextWrapping = TextWrapping.Wrap,
                Foreground = ApplicationThemeService.CreateBrush(palette.Foreground)
            });
            content.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Children =
                {
                    cancelButton,
                    openButton
                }
            });

            var grid = new Grid
            {
                RowDefinitions = new RowDefinitions("28,*"),
                Children =
                {
                    titleBar,
                    content
                }
            };
            // Row 0 is the fixed 28-pixel title bar, and the message and buttons fill row 1.
            Grid.SetRow(content, 1);

            // Has no system decorations, so the custom title bar supplies dragging and closing. It
            // is centered on the owner when one is given, otherwise on the screen.
            var window = new ProtectedWindow
            {
                Title = title,
                Width = 430,
                Height = 150,
                CanResize = false,
                ShowInTaskbar = false,
                Topmost = true,
                WindowDecorations = WindowDecorations.None,
                WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
                Background = ApplicationThemeService.CreateBrush(palette.WindowBackground),
                Content = new Border
                {
                    BorderBrush = ApplicationThemeService.CreateConfiguredBorderBrush(),
                    BorderThickness = new Thickness(1),
                    Background = ApplicationThemeService.CreateBrush(palette.WindowBackground),
                    Child = grid
                }
            };

            // Sets result before closing because the ownerless path reads it from the Closed
            // handler. With an owner, the value is passed to Close so that the dialog task returns
            // it.
            void close(bool value)
            {
                result = value;
                if (owner != null)
                {
                    window.Close(value);
                    return;
                }

                window.Close();
            }

            openButton.Click += (_, _) => close(true);
            cancelButton.Click += (_, _) => close(false);
            closeButton.Click += (_, _) => close(false);
            titleBar.PointerPressed += (_, e) =>
            {
                // Starts a drag only for a left press that did not originate on a button, so the
                // close button still receives its click.
                if (e.GetCurrentPoint(window).Properties.IsLeftButtonPressed && e.Source is not Button)
                    window.BeginMoveDrag(e);
            };
            // Enter confirms and Escape cancels. Marking the key as handled stops further routing
            // of that key.
            window.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    close(true);
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    close(false);
                    e.Handled = true;
                }
            };
            // Activates the window once it opens so that it receives keyboard input for Enter and
            // Escape.
            window.Opened += (_, _) => window.Activate();
            TranslationManager.ApplyTranslations(window);

            if (owner != null)
                return (await OwnedDialogHelper.ShowDialogAsync<bool?>(window, owner)).GetValueOrDefault();

            var completion = new TaskCompletionSource<bool>();
            // TrySetResult ignores any later completion attempts, so an extra Closed event cannot
            // throw.
            window.Closed += (_, _) => completion.TrySetResult(result);
            window.Show();
            return await completion.Task;
        }

        /// <summary>
        /// Draws the glyph from a vector path. Because the path is not hit-test visible, pointer
        /// events come from the Button itself, which the title-bar drag check relies on.
        /// </summary>
        private static Button CreateCloseButton()
        {
            var palette = ApplicationThemeService.GetPalette(AppState.Config.GetString("Theme", "Light"));
            var button = new Button
            {
                Width = 36,
                Height = 28,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Content = new global::Avalonia.Controls.Shapes.Path
                {
                    Data = Geometry.Parse("M19,6.41L17.59,5L12,10.59L6.41,5L5,6.41L10.59,12L5,17.59L6.41,19L12,13.41L17.59,19L19,17.59L13.41,12L19,6.41Z"),
                    Width = 13,
                    Height = 13,
                    Stretch = Stretch.Uniform,
                    Fill = ApplicationThemeService.CreateBrush(palette.MutedForeground),
                    IsHitTestVisible = false
                }
            };
            return button;
        }

        /// <summary>
        /// T translates a literal display string, while Tr below looks text up by a translation
        /// key.
        /// </summary>
        private static string T(string text)
        {
            return TranslationManager.TranslateUiText(text);
        }

        private static string Tr(string key)
        {
            return TranslationManager.GetUiTranslation(key);
        }
    }
}
