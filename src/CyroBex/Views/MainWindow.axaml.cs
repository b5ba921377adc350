/*
 * Wires the window to its view model. The view model gets a chat service bound to the chat panel
 * and drives the hotkey manager, and it switches compact mode by width. When the window opens, it
 * may apply capture protection and starts the view model's service. A right click opens two
 * settings popups and places them beside the click once both have laid out. Closing shuts the
 * popups, disposes the hotkey manager, writes size and position into the current config with a
 * bounded wait, then calls Cleanup on the view model.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Interactivity;
using CyroBex.Models;
using CyroBex.Services;
using CyroBex.Utils;
using CyroBex.ViewModels;

namespace CyroBex.Views;

// Окно приложения настроек.
public partial class MainWindow : Window
{
    /// <summary>
    /// Given the view model in OnDataContextChanged and disposed in OnClosing.
    /// </summary>
    private readonly HotkeyManager _hotkeyManager = new();
    /// <summary>
    /// Both popup fields are null when no popups are open and are replaced on every right click.
    /// </summary>
    private SettingsLeftPopupWindow? _settingsLeftPopup;
    private SettingsPopupWindow? _settingsPopup;

    public MainWindow()
    {
        InitializeComponent();

        // Keeps the newest chat content in view whenever the panel grows.
        ChatPanel.SizeChanged += (_, _) => ChatScrollViewer.ScrollToEnd();
        // The event is marked handled only when the manager reports it used the key, so other keys
        // keep routing.
        KeyDown += (_, e) => e.Handled = _hotkeyManager.HandleKeyDown(e);
        // With a threshold of, say, 600, a width of 599 turns compact mode on and 600 turns it
        // off.
        SizeChanged += (_, e) =>
        {
            if (DataContext is MainWindowViewModel vm)
                vm.IsCompactMode = e.NewSize.Width < Const.CompactModeThresholdWidth;
        };
        // Protection is applied before the service starts, so the window and its combo boxes are
        // covered first.
        Opened += async (_, _) =>
        {
            if (Const.EnableCaptureProtectionOnStartup)
                WindowCaptureProtectionHelper.ApplyProtectionForWindowAndComboboxes(this);
            if (DataContext is MainWindowViewModel vm)
                await vm.InitServiceAsync();
        };
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is MainWindowViewModel vm)
        {
            // Each switch to a view model creates a fresh chat service on the same panel and
            // re-initializes hotkeys with that model.
            vm.SetChatService(new PanelChatService(ChatPanel));
            _hotkeyManager.Initialize(vm);
        }
    }

    // Правый клик открывает оба всплывающих окна настроек рядом с точкой щелчка.
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
            return;

        // Closing the previous pair first stops repeated right clicks from stacking popups.
        CloseSettingsPopups();
        _settingsLeftPopup = new SettingsLeftPopupWindow { DataContext = DataContext };
        _settingsPopup = new SettingsPopupWindow { DataContext = DataContext };
        _settingsLeftPopup.SetOwner(this);
        _settingsPopup.SetOwner(this);
        _settingsLeftPopup.Show(this);
        _settingsPopup.Show(this);
        // The popups must already be shown, because their sizes only exist after layout; the click
        // is converted to screen pixels.
        PositionSettingsPopupsWhenReady(this.PointToScreen(e.GetPosition(this)));
    }

    public void CloseSettingsPopups()
    {
        // Windows already closing are skipped, so Close is not called on them twice.
        if (_settingsLeftPopup is { IsClosing: false })
            _settingsLeftPopup.Close();
        if (_settingsPopup is { IsClosing: false })
            _settingsPopup.Close();
        _settingsLeftPopup = null;
        _settingsPopup = null;
    }

    // Сохраняет размер и позицию окна и освобождает ресурсы модели представления.
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        CloseSettingsPopups();
        _hotkeyManager.Dispose();
        var config = ConfigManager.Current;
        if (config != null)
        {
            config.WindowWidth = Width;
            config.WindowHeight = Height;
            config.WindowX = Position.X;
            config.WindowY = Position.Y;
            // Running on the thread pool keeps the save from needing the blocked UI thread. If it
            // takes longer than 3 seconds, Wait returns false and closing continues without
            // logging.
            try { Task.Run(() => ConfigManager.UpdateConfigAsync(config)).Wait(TimeSpan.FromSeconds(3)); }
            catch (Exception ex) { Logger.Error("Ошибка сохранения размера окна", ex); }
        }
        (DataContext as MainWindowViewModel)?.Cleanup();
    }

    // Размещает всплывающие окна настроек слева и справа от точки щелчка,
    // как только оба окна прошли разметку, а также повторно через 200 мс.
    private void PositionSettingsPopupsWhenReady(PixelPoint screenPoint)
    {
        var leftHandled = false;
        EventHandler? leftLayout = null;
        var rightHandled = false;
        EventHandler? rightLayout = null;

        void PositionPopups()
        {
            // The delayed call can arrive after the popups were closed and the fields cleared.
            if (_settingsLeftPopup == null || _settingsPopup == null)
                return;

            var workingArea = (Screens.ScreenFromPoint(screenPoint) ?? Screens.Primary)!.WorkingArea;
            // Bounds are in device-independent units and the working area is in pixels, so sizes
            // are scaled by this window's render scaling.
            var scale = RenderScaling;

            var leftWidth = _settingsLeftPopup.Bounds.Width * scale;
            var leftHeight = _settingsLeftPopup.Bounds.Height * scale;
            var rightWidth = _settingsPopup.Bounds.Width * scale;
            var rightHeight = _settingsPopup.Bounds.Height * scale;

            double gap = 10;
            double clickX = screenPoint.X;
            double clickY = screenPoint.Y;

            var leftX = clickX - leftWidth - gap;
            // Clamps the top edge into the working area, e.g. bottom 1080, height 400, click Y 900
            // gives min(900, 680) = 680.
            var leftY = Math.Min(Math.Max(clickY, workingArea.Y), workingArea.Bottom - leftHeight);
            if (leftX < workingArea.X)
                leftX = workingArea.X;

            var rightX = clickX + gap;
            var rightY = Math.Min(Math.Max(clickY, workingArea.Y), workingArea.Bottom - rightHeight);
            if (rightX + rightWidth > workingArea.Right)
                rightX = workingArea.Right - rightWidth;

            // Окна не должны перекрываться.
            double minSpacing = 1;
            // If the right popup overlaps the left, it is moved past the left one; if it then
            // leaves the screen, both are pushed left.
            if (leftX + leftWidth + minSpacing > rightX)
            {
                rightX = leftX + leftWidth + minSpacing;
                if (rightX + rightWidth > workingArea.Right)
                {
                    rightX = workingArea.Right - rightWidth;
                    leftX = Math.Max(workingArea.X, rightX - leftWidth - minSpacing);
                }
            }

            // Pulls each popup back beside the click where the screen allows, e.g. click X 500,
            // width 300, gap 10 gives leftX 190 and rightX 510.
            if (leftX + leftWidth > clickX - gap)
                leftX = Math.Max(workingArea.X, clickX - gap - leftWidth);

            if (rightX < clickX + gap)
                rightX = Math.Min(workingArea.Right - rightWidth, clickX + gap);

            leftY = Math.Min(Math.Max(clickY, workingArea.Y), workingArea.Bottom - leftHeight);
            rightY = Math.Min(Math.Max(clickY, workingArea.Y), workingArea.Bottom - rightHeight);

            _settingsLeftPopup.Position = new PixelPoint((int)Math.Round(leftX), (int)Math.Round(leftY));
            _settingsPopup.Position = new PixelPoint((int)Math.Round(rightX), (int)Math.Round(rightY));
        }

        // Each handler detaches itself after its first layout pass, and positioning runs only once
        // both have fired.
        leftLayout = (_, _) =>
        {
            if (leftHandled)
                return;
            leftHandled = true;
            _settingsLeftPopup.LayoutUpdated -= leftLayout;
            if (rightHandled)
                PositionPopups();
        };

        rightLayout = (_, _) =>
        {
            if (rightHandled)
                return;
            rightHandled = true;
            _settingsPopup.LayoutUpdated -= rightLayout;
            if (leftHandled)
                PositionPopups();
        };

        _settingsLeftPopup.LayoutUpdated += leftLayout;
        _settingsPopup.LayoutUpdated += rightLayout;

        // Repositions again after 200 ms on the UI thread, in case the popup sizes changed after
        // their first layout.
        _ = Task.Run(async () =>
        {
            await Task.Delay(200);
            await Dispatcher.UIThread.InvokeAsync(PositionPopups);
        });
    }
}
