/*
 * A small popup window that closes itself when it loses focus, recolors itself from the configured
 * theme, and offers a button that turns off capture protection. The owner must be set through
 * SetOwner; while it is unset, losing focus never closes the popup. IsClosing, set in OnClosing,
 * stops the deactivation handler from calling Close again on a window that is already closing.
 * ApplyTheme runs on load, when the application's theme variant changes and when the configuration
 * changes, so the border and text colors follow the current settings.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CyroBex.Utils;
using CyroBex.Services;
using CyroBex.Models;
using System.Linq;

namespace CyroBex.Views;

// --- Мини-попап для настроек слева ---
public partial class SettingsLeftPopupWindow : Window
{
    /// <summary>
    /// Null until SetOwner is called.
    /// </summary>
    private Window? _ownerWindow;

    public SettingsLeftPopupWindow()
    {
        InitializeComponent();

        // Закрытие при потере фокуса
        Deactivated += (_, _) =>
        {
            if (IsClosing) return;
            // The owner check is posted at background priority so that it reads the owner's
            // IsActive after focus has moved. IsClosing is checked again because the window may
            // start closing before the posted action runs.
            Dispatcher.UIThread.Post(() =>
            {
                if (IsClosing) return;
                if (_ownerWindow != null && _ownerWindow.IsActive)
                {
                    Close();
                }
            }, DispatcherPriority.Background);
        };
        ShowActivated = false;
        Opened += (_, _) =>
        {
            WindowCaptureProtectionHelper.ApplyProtectionForWindowAndComboboxes(this);
            Logger.Info("Защита от захвата применена к левому попапу настроек", null);
            WindowCaptureProtectionHelper.TrySetNoActivate(this);
        };

        // Apply current theme at start and update on changes
        Loaded += (_, _) => ApplyTheme();
        if (Avalonia.Application.Current != null)
        {
            Avalonia.Application.Current.ActualThemeVariantChanged += (_, _) => ApplyTheme();
        }
        // Configuration changes call ApplyTheme through UiSafe.DoAsync instead of calling it
        // directly.
        ConfigManager.Changed += _ => UiSafe.DoAsync(ApplyTheme);
    }

    private void ApplyTheme()
    {
        // Determine current theme
        var mode = ConfigManager.GetCached()?.Theme?.ToLowerInvariant() ?? "light";
        // "default" follows the application's actual variant: Dark gives "dark", and any other
        // value, including no current Application, gives "light".
        if (mode == "default")
        {
            mode = Avalonia.Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark ? "dark" : "light";
        }

        // Get colors for current theme
        var colors = ThemeSettingsService.GetColors(mode);

        // Find the main border control
        var mainBorder = this.FindControl<Border>("MainBorder");
        if (mainBorder == null)
        {
            // Fallback: iterate visual tree to find first Border
            mainBorder = this.GetVisualDescendants().OfType<Border>().FirstOrDefault();
        }
        if (mainBorder != null)
        {
            // Color.Parse throws on a malformed color string, so a bad theme value ends ApplyTheme
            // at this line.
            mainBorder.Background = new SolidColorBrush(Color.Parse(colors.WindowBackground));
            mainBorder.BorderBrush = new SolidColorBrush(Color.Parse(colors.BorderColor));
        }

        // Update main text and label controls
        foreach (var tb in this.GetVisualDescendants().OfType<TextBlock>())
        {
            // Skip button content and combo box items
            if ((tb.Parent is Button) == false && tb.Parent?.Parent is ComboBox == false)
            {
                // A TextBlock whose parent is a Button or whose grandparent is a ComboBox keeps
                // its own foreground.
                tb.Foreground = new SolidColorBrush(Color.Parse(colors.TextForeground));
            }
        }
    }

    public void SetOwner(Window owner)
    {
        _ownerWindow = owner;
    }

    /// <summary>
    /// Set to true in OnClosing and never reset.
    /// </summary>
    public bool IsClosing { get; set; }

    protected override void OnClosing(global::Avalonia.Controls.WindowClosingEventArgs e)
    {
        IsClosing = true;
        base.OnClosing(e);
    }
    /// <summary>
    /// Turns protection off for all windows and logs it; the popup stays open.
    /// </summary>
    private void OnDisableInvisibilityClick(object? sender, RoutedEventArgs e)
    {
        // Глобальная защита отключается до перезапуска приложения (достаточно однократного отключения)
        WindowCaptureProtectionHelper.DisableProtectionForAllWindows();
        Logger.Info("Глобальная защита от захвата экрана отключена до перезапуска приложения", null);
    }
}
