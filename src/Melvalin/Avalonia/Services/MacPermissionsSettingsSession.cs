/*
 * Moves a window out of sight while the user works in macOS System Settings, shows a small return
 * window in its place, and later puts the window back. The constructor snapshots the window's
 * position, so restoring returns it to where it was when the session was created, not when Start
 * ran. Start parks the window and shows the panel. The session ends through the return button,
 * through closing the panel, or through the close-program button. One-way flags shared by these
 * handlers make each step run at most once. While the panel is still open, restoring waits for its
 * Closed event before moving and focusing the window and raising Restored.
 */
using System;
using Avalonia.Threading;
using Melvalin.Avalonia.Views;

namespace Melvalin.Avalonia.Services;

internal sealed class MacPermissionsSettingsSession
{
    /// <summary>
    /// Subtracted from both coordinates when parking; a window at (200, 150) is moved to (-9800,
    /// -9850).
    /// </summary>
    private const int HiddenOffset = 10000;
    private readonly WindowPositionSnapshot _permissionWindow;
    private readonly ReturnActionWindow _returnWindow;
    private bool _started;
    private bool _returnWindowShown;
    private bool _restored;
    /// <summary>
    /// Set only while Restore is closing the return window, so its Closed handler knows to finish
    /// the restore rather than start one.
    /// </summary>
    private bool _restoreInProgress;
    private bool _restoreCompleted;
    private bool _shutdownRequested;

    public MacPermissionsSettingsSession(global::Avalonia.Controls.Window permissionWindow)
    {
        _permissionWindow = new WindowPositionSnapshot(permissionWindow);
        _returnWindow = ReturnActionWindow.CreateMacPermissionsReturn();
        _returnWindow.ReturnRequested += (_, _) => Restore();
        _returnWindow.CloseProgramRequested += (_, _) => RequestProgramShutdown();
        _returnWindow.Closed += (_, _) =>
        {
            // Shutdown has already restored the position and asked the app to exit, so nothing
            // else runs.
            if (_shutdownRequested)
            {
                return;
            }

            if (_restoreInProgress)
            {
                _restoreInProgress = false;
                // FinishRestore is queued on the UI thread at Background priority, so it runs
                // after this Closed handler has returned instead of inside it.
                Dispatcher.UIThread.Post(FinishRestore, DispatcherPriority.Background);
                return;
            }

            // The user closed the panel directly, which is treated like pressing return.
            if (!_restored && !_shutdownRequested)
            {
                Restore();
            }
        };
    }

    public event EventHandler? Restored;

    public void Start()
    {
        ParkPermissionWindow();
        ShowReturnPanel();
    }

    public void ParkPermissionWindow()
    {
        if (_started)
        {
            return;
        }

        _started = true;
        // The panel is placed against the window while the window is still at its real position,
        // before it is moved away.
        _returnWindow.PlaceAtBottom(_permissionWindow.Window);
        MoveOffscreen(_permissionWindow);
    }

    public void ShowReturnPanel()
    {
        // The panel is shown at most once and never after the session has ended.
        if (_restored || _shutdownRequested || _returnWindowShown)
        {
            return;
        }

        if (!_started)
        {
            ParkPermissionWindow();
        }

        _returnWindowShown = true;
        _returnWindow.Show();
    }

    public void Restore()
    {
        if (_restored)
        {
            return;
        }

        // Set before the close, so a Closed handler that re-enters Restore returns at once.
        _restored = true;
        // If the panel was visible, the rest of the restore happens from its Closed handler.
        if (CloseReturnWindowForRestore())
        {
            return;
        }

        FinishRestore();
    }

    private void FinishRestore()
    {
        // Guards against both the queued call and a direct call, so the window is moved and
        // focused, and Restored is raised, only once.
        if (_restoreCompleted)
        {
            return;
        }

        _restoreCompleted = true;
        RestoreWindow(_permissionWindow);
        FocusPermissionWindow();
        Restored?.Invoke(this, EventArgs.Empty);
    }

    private void RequestProgramShutdown()
    {
        if (_shutdownRequested)
        {
            return;
        }

        _shutdownRequested = true;
        // Marking the restore as done keeps Restore and FinishRestore from running after shutdown
        // starts.
        _restored = true;
        _restoreCompleted = true;
        CloseReturnWindow();
        // The window is put back at its snapshot position before the app is asked to shut down.
        RestoreWindow(_permissionWindow);
        ShutdownApplication();
    }

    private bool CloseReturnWindowForRestore()
    {
        try
        {
            // A panel that was never shown or is already closed needs no wait, so the caller
            // finishes the restore itself.
            if (!_returnWindow.IsVisible)
            {
                return false;
            }

            _restoreInProgress = true;
            _returnWindow.Close();
            return true;
        }
        catch (Exception ex)
        {
            // If Close throws, the flag is cleared and false is returned, so the caller still
            // restores directly.
            _restoreInProgress = false;
            LogHelper.Log("macOS permissions return window close before restore failed: " + ex.Message, ex);
            return false;
        }
    }

    private void CloseReturnWindow()
    {
        try
        {
            if (_returnWindow.IsVisible)
            {
                _returnWindow.Close();
            }
        }
        catch (Exception ex)
        {
            LogHelper.Log("macOS permissions return window close failed: " + ex.Message, ex);
        }
    }

    private static void MoveOffscreen(WindowPositionSnapshot snapshot)
    {
        try
        {
            snapshot.Window.Position = new global::Avalonia.PixelPoint(
                snapshot.Position.X - HiddenOffset,
                snapshot.Position.Y - HiddenOffset);
        }
        catch (Exception ex)
        {
            LogHelper.Log("macOS permissions window parking failed: " + ex.Message, ex);
        }
    }

    private static void RestoreWindow(WindowPositionSnapshot snapshot)
    {
        try
        {
            snapshot.Window.Position = snapshot.Position;
        }
        catch (Exception ex)
        {
            LogHelper.Log("macOS permissions window restore failed: " + ex.Message, ex);
        }
    }

    private void FocusPermissionWindow()
    {
        WindowFocusRestoreService.FocusAfterReturn(_permissionWindow.Window, "macOS permissions window");
    }

    private static void ShutdownApplication()
    {
        try
        {
            // Shutdown happens only under a classic desktop lifetime; under any other lifetime
            // this does nothing.
            if (global::Avalonia.Application.Current?.ApplicationLifetime is
                global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
            {
                lifetime.Shutdown(0);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Log("macOS permissions close program action failed: " + ex.Message, ex);
        }
    }

    private sealed class WindowPositionSnapshot
    {
        public WindowPositionSnapshot(global::Avalonia.Controls.Window window)
        {
            Window = window;
            Position = window.Position;
        }

        public global::Avalonia.Controls.Window Window { get; }

        public global::Avalonia.PixelPoint Position { get; }
    }
}
