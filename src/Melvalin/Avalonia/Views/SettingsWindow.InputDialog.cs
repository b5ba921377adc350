/*
 * Shows a modal, borderless text-input dialog over the settings window and returns the entered
 * text, or null when the user backs out. Its colours come from the palette of the configured
 * theme. The controls are built first and placed in a two-row grid holding a custom title bar and
 * the content. That grid is wrapped in a bordered ProtectedWindow. Event handlers then map OK and
 * Enter to Close(true), and Cancel, the cross and Escape to Close(false). Awaiting ShowDialog
 * yields that flag, and the text is read from the TextBox after the window has closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using ChatWindow.Localization;
using Melvalin.Avalonia.Services;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Path = Avalonia.Controls.Shapes.Path;
using TextBox = Avalonia.Controls.TextBox;
using Window = Avalonia.Controls.Window;
using WindowState = Avalonia.Controls.WindowState;


namespace Melvalin.Avalonia.Views
{
    /// <summary>
    /// Профильное окно настроек приложения.
    /// Содержит настройки чата, внешнего вида, AI и интеграций.
    /// </summary>
    public partial class SettingsWindow: ProtectedWindow
    {
        /// <summary>
        /// Асинхронно открывает диалоговое окно ввода текста над текущим окном.
        /// </summary>
        private async Task<string?> ShowInputDialogAsync(string title, string message, string defaultValue = "")
        {
            // The theme name is read from the "Theme" config entry and falls back to "Light";
            // every brush below comes from this palette.
            var palette = ApplicationThemeService.GetPalette(_config.GetString("Theme", "Light"));
            var input = new TextBox { Text = defaultValue, Width = 320, Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
            var okButton = new Button { Content = Tr("ok"), Width = 80, Height = 26 };
            var cancelButton = new Button { Content = Tr("cancel"), Width = 80, Height = 26, Margin = new Thickness(0, 0, 6, 0) };
            // The cross icon has IsHitTestVisible set to false, so pointer input passes through it
            // to the flat, transparent button.
            var closeButton = new Button
            {
                Width = 36,
                Height = 28,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Content = new Path
                {
                    Data = Geometry.Parse(CrossIconPathData),
                    Width = 13,
                    Height = 13,
                    Stretch = Stretch.Uniform,
                    Fill = ApplicationThemeService.CreateBrush(palette.MutedForeground),
                    IsHitTestVisible = false
                }
            };

            // The "*" column lets the title text take all free width, and the "Auto" column fits
            // the close button.
            var titleBar = new Grid
            {
                Height = 28,
                Background = ApplicationThemeService.CreateBrush(palette.HeaderBackground),
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            titleBar.Children.Add(new TextBlock
            {
                Text = T(title),
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = ApplicationThemeService.CreateBrush(palette.Foreground),
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            // Placing the button in column 1 pins it to the right edge of the title bar.
            Grid.SetColumn(closeButton, 1);
            titleBar.Children.Add(closeButton);

            var dialogContent = new StackPanel { Margin = new Thickness(14), Spacing = 10 };
            dialogContent.Children.Add(new TextBlock { Text = T(message), TextWrapping = TextWrapping.Wrap });
            dialogContent.Children.Add(input);
            dialogContent.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancelButton, okButton } });
            // In the outer grid's "28,*" rows, the title bar stays in row 0 at 28 pixels, matching
            // its own Height, and this content fills what is left.
            Grid.SetRow(dialogContent, 1);

            // With WindowDecorations set to None there is no system title bar, which is why the
            // custom bar and its drag handler exist; CenterOwner and Topmost keep the dialog
            // centred on and above this window.
            var inputDialog = new ProtectedWindow
            {
                Title = T(title),
                Width = 400,
                Height = HotkeyGestureTextBoxWidth,
                CanResize = false,
                ShowInTaskbar = false,
                Topmost = true,
                WindowDecorations = WindowDecorations.None,
                Background = ApplicationThemeService.CreateBrush(palette.WindowBackground),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new Border
                {
                    BorderBrush = ApplicationThemeService.CreateBrush(ApplicationThemeService.GetConfiguredBorderColor(_config, palette)),
                    BorderThickness = new Thickness(1),
                    Background = ApplicationThemeService.CreateBrush(palette.WindowBackground),
                    Child = new Grid
                    {
                        RowDefinitions = new RowDefinitions("28,*"),
                        Children = { titleBar, dialogContent }
                    }
                }
            };

            // This runs only after the full control tree has been assigned as the dialog's
            // content.
            TranslationManager.ApplyTranslations(inputDialog);
            // The value passed to Close becomes the result of ShowDialog awaited below.
            okButton.Click += (_, _) => inputDialog.Close(true);
            cancelButton.Click += (_, _) => inputDialog.Close(false);
            closeButton.Click += (_, _) => inputDialog.Close(false);
            // A left-button press on the custom title bar starts a native window move, and other
            // buttons are ignored.
            titleBar.PointerPressed += (_, e) =>
            {
                if (e.GetCurrentPoint(inputDialog).Properties.IsLeftButtonPressed)
                    inputDialog.BeginMoveDrag(e);
            };
            // While the box has focus, Enter confirms and Escape cancels, exactly like the OK and
            // Cancel buttons.
            input.KeyDown += (_, keyEvent) =>
            {
                if (keyEvent.Key == Key.Enter)
                    inputDialog.Close(true);
                else if (keyEvent.Key == Key.Escape)
                    inputDialog.Close(false);
            };
            // Focus is set on Opened, once the window is shown, and the caret moves to the end: a
            // default of "abc" puts it at 3, and null text gives 0.
            inputDialog.Opened += (_, _) =>
            {
                input.Focus();
                input.CaretIndex = input.Text?.Length ?? 0;
            };

            var result = await inputDialog.ShowDialog<bool?>(this);
            // Any result other than true, including a null result, returns null. A confirmed but
            // empty box returns its text rather than null.
            return result == true ? input.Text : null;
        }
    }
}
