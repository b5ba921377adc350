/*
 * Parks the opener window off screen while an external page is in use, along with the main window
 * when it is a different window. A return window is shown in the meantime, and the saved positions
 * are put back when the user comes back. Positions are captured when the session is constructed,
 * and Start moves the windows relative to those values. Returning, or closing the return window,
 * calls Restore. If the return window is still visible, Restore closes it and FinishRestore runs
 * later from the window's Closed handler; otherwise it runs at once. The close-program action
 * restores the positions, releases the suspended position saving, and shuts the application down.
 * One-shot flags keep each phase from running twice.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Melvalin.Avalonia.Views;

namespace Melvalin.Avalonia.Services
{
    /// <summary>
    /// Parks opener windows while an external page is open and restores the exact saved positions after that page returns.
    /// </summary>
    internal sealed class ExternalPageParkingSession
    {
        /// <summary>
        /// Subtracted from both saved coordinates when parking. For example, a window saved at
        /// (200,150) is moved to (-9800,-9850).
        /// </summary>
        private const int HiddenOffset = 10000;
        private readonly WindowPositionSnapshot _anchorWindow;
        private readonly WindowPositionSnapshot? _mainWindow;
        private readonly ReturnActionWindow _returnWindow;
        private IDisposable? _mainPositionSaveScope;
        private bool _started;
        private bool _restored;
        private bool _restoreInProgress;
        private bool _restoreCompleted;
        private bool _shutdownRequested;

        public event EventHandler? Restored;

        public ExternalPageParkingSession(Window anchorWindow, MainWindow? mainWindow)
        {
            _anchorWindow = new WindowPositionSnapshot(anchorWindow);
            // A separate main-window snapshot is taken only when the main window is not the anchor
            // itself, so one window is never parked or restored twice.
            _mainWindow = mainWindow != null && !ReferenceEquals(anchorWindow, mainWindow)
                ? new WindowPositionSnapshot(mainWindow)
                : null;
            _returnWindow = ReturnActionWindow.CreateProgramReturn();
            _returnWindow.ReturnRequested += (_, _) => Restore();
            _returnWindow.CloseProgramRequested += (_, _) => RequestProgramShutdown();
            // Handles three cases. After a shutdown request it does nothing. When Restore closed
            // the window, it finishes the restore. When the window closed any other way, that
            // close counts as a return.
            _returnWindow.Closed += (_, _) =>
            {
                if (_shutdownRequested)
                    return;

                if (_restoreInProgress)
                {
                    _restoreInProgress = false;
                    // Posted at Background priority so that FinishRestore runs after the close has
                    // been processed, not inside the Closed event.
                    Dispatcher.UIThread.Post(FinishRestore, DispatcherPriority.Background);
                    return;
                }

                if (!_restored && !_shutdownRequested)
                    Restore();
            };
        }

        public void Start()
        {
            if (_started)
                return;

            _started = true;
            // Places the return window using the anchor window while the anchor still sits at its
            // saved position, before it is moved away.
            _returnWindow.PlaceAtBottom(_anchorWindow.Window);
            // Suspends main-window position saving for the whole session. The scope is held until
            // FinishRestore or RequestProgramShutdown disposes it.
            _mainPositionSaveScope = ResolveMainWindow()?.SuspendExternalPageWindowPositionSaving();
            MoveOffscreen(_mainWindow);
            MoveOffscreen(_anchorWindow);
            _returnWindow.Show();
        }

        public void Restore()
        {
            // Guards against repeat calls, for example a return request followed by the return
            // window's own Closed event.
            if (_restored)
                return;

            _restored = true;
            // When the return window is closing, the Closed handler performs the rest of the
            // restore, so it is not done here.
            if (CloseReturnWindowForRestore())
                return;

            FinishRestore();
        }

        private void FinishRestore()
        {
            // Separate from _restored because FinishRestore can be reached both directly and
            // through the posted callback.
            if (_restoreCompleted)
                return;

            _restoreCompleted = true;
            RestoreWindow(_mainWindow);
            RestoreWindow(_anchorWindow);
            DisposeMainPositionSaveScope();
            FocusRestoredWindow();
            // Raised only after positions, position saving and focus are back in place.
            Restored?.Invoke(this, EventArgs.Empty);
        }

        private void RequestProgramShutdown()
        {
            if (_shutdownRequested)
                return;

            // All flags are set before the return window is closed, so its Closed handler returns
            // early and no restore is posted.
            _shutdownRequested = true;
            _restored = true;
            _restoreCompleted = true;
            CloseReturnWindow();
            RestoreWindow(_mainWindow);
            RestoreWindow(_anchorWindow);
            DisposeMainPositionSaveScope();
            ShutdownApplication();
        }

        /// <summary>
        /// Returns true only when the window was visible and Close did not throw. On failure the
        /// in-progress flag is cleared so that Restore finishes directly.
        /// </summary>
        private bool CloseReturnWindowForRestore()
        {
            try
            {
                if (!_returnWindow.IsVisible)
                    return false;

                _restoreInProgress = true;
                _returnWindow.Close();
                return true;
            }
            catch (Exception ex)
            {
                _restoreInProgress = false;
                LogHelper.Log("External page return window close before restore failed: " + ex.Message, ex);
                return false;
            }
        }

        private void CloseReturnWindow()
        {
            try
            {
                if (_returnWindow.IsVisible)
                    _returnWindow.Close();
            }
            catch (Exception ex)
            {
                LogHelper.Log("External page return window close failed: " + ex.Message, ex);
            }
        }

        private void FocusRestoredWindow()
        {
            WindowFocusRestoreService.FocusAfterReturn(_anchorWindow.Window, "External page window");
        }

        private void DisposeMainPositionSaveScope()
        {
            try
            {
                _mainPositionSaveScope?.Dispose();
            }
            catch (Exception ex)
            {
                LogHelper.Log("External page window position save scope dispose failed: " + ex.Message, ex);
            }
            finally
            {
                // Clearing the field in finally ensures the scope is disposed at most once, even
                // if Dispose throws.
                _mainPositionSaveScope = null;
            }
        }

        /// <summary>
        /// Prefers the main window's own exit request. Otherwise it shuts down a classic desktop
        /// lifetime if there is one, and does nothing if neither is available.
        /// </summary>
        private void ShutdownApplication()
        {
            try
            {
                var mainWindow = ResolveMainWindow();
                if (mainWindow != null)
                {
                    mainWindow.RequestApplicationExit();
                    return;
                }

                if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                    lifetime.Shutdown();
            }
            catch (Exception ex)
            {
                LogHelper.Log("External page close program action failed: " + ex.Message, ex);
            }
        }

        private MainWindow? ResolveMainWindow()
        {
            // The anchor is used when it is the main window, because in that case no separate
            // main-window snapshot exists.
            if (_anchorWindow.Window is MainWindow mainWindow)
                return mainWindow;

            return _mainWindow?.Window as MainWindow;
        }

        private static void MoveOffscreen(WindowPositionSnapshot? snapshot)
        {
            if (snapshot == null)
                return;

            try
            {
                snapshot.Window.Position = new PixelPoint(snapshot.Position.X - HiddenOffset, snapshot.Position.Y - HiddenOffset);
            }
            catch (Exception ex)
            {
                LogHelper.Log("External page window parking failed: " + ex.Message, ex);
            }
        }

        private static void RestoreWindow(WindowPositionSnapshot? snapshot)
        {
            if (snapshot == null)
                return;

            try
            {
                snapshot.Window.Position = snapshot.Position;
            }
            catch (Exception ex)
            {
                LogHelper.Log("External page window restore failed: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Holds the position taken at construction. Restoring uses that value even if the window
        /// moved afterwards.
        /// </summary>
        private sealed class WindowPositionSnapshot
        {
            public WindowPositionSnapshot(Window window)
            {
                Window = window;
                Position = window.Position;
            }

            public Window Window { get; }

            public PixelPoint Position { get; }
        }
    }
}
