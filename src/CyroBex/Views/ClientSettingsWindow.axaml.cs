/*
 * Code-behind for a settings window with a custom title bar that builds its own view model, starts
 * off-screen and recolors its controls from the configured theme. The constructor does all the
 * wiring. On Opened it applies capture protection to the window and its combo boxes, then polls
 * the view model's loading flag. On Loaded it runs ApplyTheme and hooks the first TabControl so
 * combo boxes are protected again after each tab switch. ApplyTheme also reruns when the
 * application theme variant or the configuration changes, and each run replaces brushes with new
 * ones from the chosen palette.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using CyroBex.ViewModels;
using CyroBex.Services;
using CyroBex.Models;
using CyroBex.Utils;

namespace CyroBex.Views
{
    /// <summary>
    /// Окно настроек клиента
    /// </summary>
    public partial class ClientSettingsWindow : Window
    {
        /// <summary>
        /// Created in the constructor and also set as DataContext; OnWindowOpened only reads its
        /// IsLoading flag.
        /// </summary>
        private ClientSettingsViewModel? _viewModel;

        /// <summary>
        /// Обработчик открытия окна
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "VSTHRD200:Use \"Async\" suffix for async methods", Justification = "Event handler")]
        private async void OnWindowOpened(object? sender, EventArgs? e)
        {
            // Ждем завершения асинхронной загрузки данных
            if (_viewModel != null && _viewModel.IsLoading)
            {
                // Polls every 50 ms until loading ends; since the handler is async void, each
                // await hands control back to the dispatcher instead of blocking the window, and
                // nothing runs after the loop.
                while (_viewModel.IsLoading)
                {
                    await System.Threading.Tasks.Task.Delay(50);
                }
            }
        }

        public ClientSettingsWindow()
        {
            InitializeComponent();
            
            _viewModel = new ClientSettingsViewModel();
            DataContext = _viewModel;
            
            // Сразу устанавливаем позицию за пределами экрана, чтобы избежать мерцания
            Position = new global::Avalonia.PixelPoint(-10000, -10000);
            
            // Применяем защиту от захвата при открытии окна
            Opened += (_, _) =>
            {
                // This handler is subscribed before OnWindowOpened, so protection is applied
                // before the loading wait begins.
                WindowCaptureProtectionHelper.ApplyProtectionForWindowAndComboboxes(this);
                Logger.Info("Защита от захвата применена к окну настроек и комбобоксам", null);
            };
            
            // Обработчик открытия окна
            Opened += OnWindowOpened;
            
            // Обработчик загрузки окна - применяем тему после инициализации
            Loaded += (_, _) => ApplyTheme();
            
            // Подписываемся на изменение темы конфигурации
            if (Avalonia.Application.Current != null)
            {
                // A Theme value of default follows this variant, so ApplyTheme must rerun when it
                // changes.
                Avalonia.Application.Current.ActualThemeVariantChanged += (_, _) => ApplyTheme();
            }
            // Config edits may change Theme; the event argument is ignored because ApplyTheme
            // rereads the cached config itself.
            ConfigManager.Changed += _ => UiSafe.DoAsync(ApplyTheme);
            
            // Подписываемся на смену вкладок - размещаем после загрузки окна
            this.Loaded += (_, _) =>
            {
                // Find first TabControl directly
                var tabControl = VisualExtensions.GetVisualDescendants(this).OfType<TabControl>().FirstOrDefault();
                // Only the first TabControl in the visual tree is hooked; if there is none, tab
                // switches trigger no extra protection.
                if (tabControl != null)
                {
                    // This second Loaded handler runs after the ApplyTheme one, because handlers
                    // fire in subscription order.
                    tabControl.SelectionChanged += (_, _) =>
                    {
                        // Защищаем комбобоксы при смене вкладки, если защита не отключена
                        if (!WindowCaptureProtectionHelper.IsProtectionDisabled)
                        {
                            // The walk is posted at Loaded priority rather than run inside
                            // SelectionChanged, so it happens after the dispatcher has processed
                            // the switch and the new tab's controls have had a chance to join the
                            // visual tree.
                            global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                            {
                                // ToList takes a snapshot of the descendants before any combo box
                                // is changed.
                                foreach (var combo in VisualExtensions.GetVisualDescendants(this).OfType<ComboBox>().ToList())
                                {
                                    WindowCaptureProtectionHelper.ProtectComboBoxFromCapture(combo);
                                }
                            }, global::Avalonia.Threading.DispatcherPriority.Loaded);
                        }
                    };
                }
            };
        }

        /// <summary>
        /// Обработчик нажатия кнопки мыши на TitleBar для перетаскивания окна
        /// </summary>
        private void TitleBar_OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only the left button starts a drag; BeginMoveDrag hands the move to the platform
            // using this press event.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }

        /// <summary>
        /// Обработчик нажатия кнопки закрытия
        /// </summary>
        private void CloseButton_OnClick(object? sender, RoutedEventArgs e)
        {
            // Closing here also ends the window's own subscriptions, but the Application and
            // ConfigManager handlers hold references to this window.
            Close();
        }
        
        /// <summary>
        /// Применяет тему из конфигурации
        /// </summary>
        private void ApplyTheme()
        {
            var cfg = ConfigManager.GetCached();
            // A missing config or Theme falls back to light; otherwise the value is lowercased, so
            // for example Default becomes default.
            var selected = cfg?.Theme?.ToLowerInvariant() ?? "light";
            if (selected == "default")
            {
                // With default, the app's current variant picks the palette: a Dark variant gives
                // dark, and any other gives light.
                selected = Avalonia.Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark ? "dark" : "light";
            }
            // Every color read from palette below goes through Color.Parse, so each palette value
            // must be a string Color.Parse accepts.
            var palette = ThemeSettingsService.GetColors(selected);
            
            // Корневое окно
            var rootBorder = this.FindControl<Border>("RootBorder");
            // Each named part is looked up separately and skipped when it isn't found.
            if (rootBorder != null)
            {
                rootBorder.Background = new global::Avalonia.Media.SolidColorBrush(
                    global::Avalonia.Media.Color.Parse(palette.WindowBackground));
                rootBorder.BorderBrush = new global::Avalonia.Media.SolidColorBrush(
                    global::Avalonia.Media.Color.Parse(palette.BorderColor));
            }
            
            // Title bar
            var titleBar = this.FindControl<Border>("TitleBar");
            if (titleBar != null)
            {
                titleBar.Background = new global::Avalonia.Media.SolidColorBrush(
                    global::Avalonia.Media.Color.Parse(palette.TitleBarBackground));
                titleBar.BorderBrush = new global::Avalonia.Media.SolidColorBrush(
                    global::Avalonia.Media.Color.Parse(palette.BorderColor));
                
                // The first TextBlock under the title bar is treated as the title text.
                var titleTextBlock = titleBar.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault();
                if (titleTextBlock != null)
                {
                    titleTextBlock.Foreground = new global::Avalonia.Media.SolidColorBrush(
                        global::Avalonia.Media.Color.Parse(palette.TextForeground));
                }
            }
            
            // ContentBorder
            var contentBorder = this.FindControl<Border>("ContentBorder");
            if (contentBorder != null)
            {
                contentBorder.Background = new global::Avalonia.Media.SolidColorBrush(
                    global::Avalonia.Media.Color.Parse(palette.WindowBackground));
            }
            
            // Применяем текст и общие цвета ко всем TextBlock
            var allTextBlocks = rootBorder?.GetVisualDescendants().OfType<TextBlock>() ?? Enumerable.Empty<TextBlock>();
            // This set and the TextBox set below both come from RootBorder, so they are empty when
            // RootBorder is missing.
            foreach (var textBlock in allTextBlocks)
            {
                // A TextBlock directly inside a Button, or whose grandparent is a ComboBox, keeps
                // its own foreground.
                if (textBlock.Parent is not Button && textBlock.Parent?.Parent is not ComboBox)
                {
                    textBlock.Foreground = new global::Avalonia.Media.SolidColorBrush(
                        global::Avalonia.Media.Color.Parse(palette.TextForeground));
                }
            }
            
            // Применяем цвета к фонам и рамкам
            var allBorders = contentBorder?.GetVisualDescendants().OfType<Border>() ?? Enumerable.Empty<Border>();
            foreach (var border in allBorders)
            {
                if (border.BorderBrush != null)
                {
                    // Only borders that have a brush and a nonzero left thickness are recolored;
                    // the other sides are not checked.
                    if (border.BorderThickness.Left > 0)
                    {
                    border.BorderBrush = new global::Avalonia.Media.SolidColorBrush(
                        global::Avalonia.Media.Color.Parse(palette.BorderColor));
                    }
                }
                // The three named borders are excluded here because they were already colored
                // above.
                if (border.Background != null && border.Name != "RootBorder" && 
                    border.Name != "TitleBar" && border.Name != "ContentBorder")
                {
                    var brush = border.Background as global::Avalonia.Media.SolidColorBrush;
                    if (brush != null)
                    {
                        // ToUInt32 packs the color as ARGB, so an opaque F9FAFB gives FFF9FAFB,
                        // which passes the substring test below; any alpha value passes as well.
                        var color = brush.Color.ToUInt32().ToString("X8");
                        if (color.Contains("F9FAFB") || color.Contains("FFFFFF"))
                        {
                            border.Background = new global::Avalonia.Media.SolidColorBrush(
                                global::Avalonia.Media.Color.Parse(palette.WindowBackground));
                        }
                        else if (color.Contains("E5E7EB"))
                        {
                            border.Background = new global::Avalonia.Media.SolidColorBrush(
                                global::Avalonia.Media.Color.Parse(palette.TitleBarBackground));
                        }
                    }
                }
            }
            
            // Применяем цвета к TextBox
            var allTextBoxes = rootBorder?.GetVisualDescendants().OfType<TextBox>() ?? Enumerable.Empty<TextBox>();
            foreach (var textBox in allTextBoxes)
            {
                // TextBox backgrounds come from two fixed values chosen by whether selected is
                // dark, not from the palette.
                textBox.Background = new global::Avalonia.Media.SolidColorBrush(
                    global::Avalonia.Media.Color.Parse(selected == "dark" ? "#374151" : "#F9FAFB"));
                textBox.BorderBrush = new global::Avalonia.Media.SolidColorBrush(
                    global::Avalonia.Media.Color.Parse(palette.BorderColor));
                textBox.Foreground = new global::Avalonia.Media.SolidColorBrush(
                    global::Avalonia.Media.Color.Parse(palette.TextForeground));
            }
            
            // Применяем цвета к кнопкам
            var closeButton = this.FindControl<Button>("CloseButton");
            if (closeButton != null)
            {
                // The close button uses the secondary text color, not the TextForeground given to
                // the other text.
                closeButton.Foreground = new global::Avalonia.Media.SolidColorBrush(
                    global::Avalonia.Media.Color.Parse(palette.SecondaryTextForeground));
            }
        }
    }
}
