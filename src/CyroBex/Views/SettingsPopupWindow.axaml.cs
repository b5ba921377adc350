/*
 * Shows a small settings popup next to an owner window and closes it as soon as that owner becomes
 * active again. After opening, it applies screen-capture protection and a no-activate style. Its
 * border and plain text are recolored from the configured theme on load, on app theme-variant
 * changes and on config changes. Menu clicks close the popup before opening modal dialogs on the
 * owner, pass theme choices to the view model, or log out. The shared IsClosing flag stops
 * deferred callbacks from acting on a popup that is already closing.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CyroBex.Utils;

namespace CyroBex.Views;

/// <summary>
/// Попап окно настроек
/// </summary>
public partial class SettingsPopupWindow : Window
{
    /// <summary>
    /// Set through SetOwner. While it is null, deactivation never closes the popup and dialogs use
    /// the popup itself as their owner.
    /// </summary>
    private Window? _ownerWindow;

    public SettingsPopupWindow()
    {
        InitializeComponent();

        // Закрываем попап при потере фокуса, если фокус перешёл в главное окно.
        Deactivated += (_, _) =>
        {
            if (IsClosing) return;
            // Deferred at Background priority so the owner's IsActive is read only after
            // activation has moved. The flag is checked again because the popup may have started
            // closing in the meantime.
            Dispatcher.UIThread.Post(() =>
            {
                if (IsClosing) return;
                // Если активно главное окно — закрываем попап
                if (_ownerWindow != null && _ownerWindow.IsActive)
                {
                    Close();
                }
            }, DispatcherPriority.Background);
        };

        // Отключаем активацию при показе
        ShowActivated = false;

        // Применяем защиту от захвата (скрытие от скриншотов) после показа окна
        Opened += (_, _) =>
        {
            Utils.WindowCaptureProtectionHelper.ApplyProtectionForWindowAndComboboxes(this);
            Logger.Info("Защита от захвата применена к попапу настроек (включая все элементы и комбобоксы)");
            Utils.WindowCaptureProtectionHelper.TrySetNoActivate(this);
        };

        // Применяем тему к окну и дочерним элементам
        Loaded += (_, _) => ApplyTheme();
        if (Avalonia.Application.Current != null)
        {
            Avalonia.Application.Current.ActualThemeVariantChanged += (_, _) => ApplyTheme();
        }
        Services.ConfigManager.Changed += _ => UiSafe.DoAsync(ApplyTheme);
    }

    private void ApplyTheme()
    {
        var config = Services.ConfigManager.GetCached();
        // A missing config or theme falls back to "light". The "default" theme follows the app
        // variant: Dark gives "dark", and any other variant gives "light".
        var themeName = config?.Theme?.ToLowerInvariant() ?? "light";
        if (themeName == "default")
        {
            themeName = Avalonia.Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark ? "dark" : "light";
        }
        
        var colors = Services.ThemeSettingsService.GetColors(themeName);
        
        // If no control is named MainBorder, the first Border found among the visual descendants
        // is recolored.
        var mainBorder = this.FindControl<Avalonia.Controls.Border>("MainBorder") 
            ?? this.GetVisualDescendants().OfType<Avalonia.Controls.Border>().FirstOrDefault();
        if (mainBorder != null)
        {
            mainBorder.Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(colors.WindowBackground));
            mainBorder.BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(colors.BorderColor));
        }

        foreach (var textBlock in this.GetVisualDescendants().OfType<Avalonia.Controls.TextBlock>())
        {
            // Text whose parent is a Button, or whose grandparent is a ComboBox, is skipped so
            // those controls keep their own foreground.
            if (textBlock.Parent is not Avalonia.Controls.Button && textBlock.Parent?.Parent is not Avalonia.Controls.ComboBox)
            {
                textBlock.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(colors.TextForeground));
            }
        }
    }

    private async void OnClientSettingsClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var owner = _ownerWindow ?? this;
            var settingsWindow = new ClientSettingsWindow();
            
            // The flag is set before Close so the pending deactivation callback returns early
            // instead of closing again.
            IsClosing = true;
            Close();
            
            if (owner is MainWindow main)
            {
                main.CloseSettingsPopups();
                main.Activate();
            }
            
            // Waits until the modal dialog closes, then refreshes prompts when the owner is the
            // main window with its view model.
            await settingsWindow.ShowDialog(owner);
            
            // Обновляем промпты после закрытия диалога настроек
            if (owner is MainWindow mainWindow && mainWindow.DataContext is ViewModels.MainWindowViewModel mainVm)
            {
                await mainVm.RefreshPromptsAsync();
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Ошибка открытия окна настроек клиента", ex);
        }
    }

    private async void OnHotkeysSettingsClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var owner = _ownerWindow ?? this;
            var hotkeysWindow = new HotkeysSettingsWindow();
            
            IsClosing = true;
            Close();
            
            if (owner is MainWindow main)
            {
                main.CloseSettingsPopups();
                main.Activate();
            }
            
            // With no owner set, the dialog's owner is this popup, which has just been closed.
            await hotkeysWindow.ShowDialog(owner);
        }
        catch (Exception ex)
        {
            Logger.Error("Ошибка открытия окна настроек горячих клавиш", ex);
        }
    }

    /// <summary>
    /// Only string selections reach the view model. Any other item type, or a DataContext that is
    /// not the main view model, changes nothing.
    /// </summary>
    private void OnThemeSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // ItemTemplate отображает название темы через конвертер; SelectedItem содержит ключ темы
        if (sender is ComboBox comboBox && DataContext is ViewModels.MainWindowViewModel vm)
        {
            if (comboBox.SelectedItem is string theme)
            {
                Logger.Info($"OnThemeSelectionChanged: выбрана тема {theme}");
                vm.SelectedTheme = theme;
            }
        }
    }

    private void OnLogoutClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ViewModels.MainWindowViewModel vm)
        {
            Logger.Info("Нажата кнопка 'Выйти' в настройках");
            vm.LogoutCommand?.Execute(null);
            // The popup closes only when the DataContext is the main view model. Otherwise the
            // click does nothing.
            Close();
        }
    }

    public void SetOwner(Window owner)
    {
        _ownerWindow = owner;
    }

    public bool IsClosing { get; set; }
    
    /// <summary>
    /// Marks every close path, including ones started from outside, so deferred handlers stop
    /// acting on this window.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        IsClosing = true;
        base.OnClosing(e);
    }

}
