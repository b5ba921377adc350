/*
 * Picks a way to give focus back after a dialog closes on macOS. Capture asks
 * MacWindowFocusService for the focused target and prefers a matching visible Avalonia window,
 * then the owning process, and otherwise a no-op session. The caller keeps the returned session
 * and calls RestoreAfterDialog once the dialog is gone.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace Melvalin.Avalonia.Services;

internal sealed class MacDialogFocusRestorePlatform : IDialogFocusRestorePlatform
{
    public IDialogFocusRestoreSession Capture()
    {
        try
        {
            var target = MacWindowFocusService.CaptureFocusTarget();
            // A zero handle skips the window lookup. A handle that matches no visible window of
            // this app falls through to process activation.
            if (target.WindowHandle != 0 && TryFindWindow(target.WindowHandle, out var window))
                return new WindowDialogFocusRestoreSession(window);

            // A process id of zero or less gives no target, so the shared empty session is
            // returned.
            return target.ProcessId > 0
                ? new ApplicationDialogFocusRestoreSession(target.ProcessId)
                : EmptySession;
        }
        catch (Exception ex)
        {
            // Capture never throws. Any failure is logged and yields the no-op session.
            LogHelper.Log($"macOS dialog focus target capture failed: {ex.Message}", ex);
            return EmptySession;
        }
    }

    private static bool TryFindWindow(nint nsWindowHandle, out Window window)
    {
        window = null!;
        // Without a classic desktop lifetime there is no window list to search, so the method
        // reports no match.
        if (global::Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
            return false;

        // Hidden windows are excluded, so the first visible window with an equal native handle
        // wins.
        window = lifetime.Windows.FirstOrDefault(candidate =>
        {
            return candidate.IsVisible &&
                   MacWindowFocusService.TryGetNsWindowHandle(candidate) == nsWindowHandle;
        })!;

        return window is not null;
    }

    private static readonly IDialogFocusRestoreSession EmptySession =
        new EmptyDialogFocusRestoreSession();

    private abstract class MacDialogFocusRestoreSession : IDialogFocusRestoreSession
    {
        public void RestoreAfterDialog(string logContext)
        {
            RestoreNow(logContext);
        }

        /// <summary>
        /// Exceptions from RestoreCore are logged with the caller's context and are never rethrown
        /// to the dialog code.
        /// </summary>
        private void RestoreNow(string logContext)
        {
            try
            {
                RestoreCore();
            }
            catch (Exception ex)
            {
                LogHelper.Log($"{logContext} focus target restore failed: {ex.Message}", ex);
            }
        }

        protected abstract void RestoreCore();
    }

    private sealed class WindowDialogFocusRestoreSession : MacDialogFocusRestoreSession
    {
        private readonly Window _window;

        public WindowDialogFocusRestoreSession(Window window)
        {
            _window = window;
        }

        protected override void RestoreCore()
        {
            // The window may have been hidden while the dialog was open. In that case nothing is
            // activated.
            if (!_window.IsVisible)
                return;

            // Avalonia activation and focus run first, then the native focus call through
            // MacWindowFocusService.
            _window.Activate();
            _window.Focus();
            MacWindowFocusService.Focus(_window);
        }
    }

    private sealed class ApplicationDialogFocusRestoreSession : MacDialogFocusRestoreSession
    {
        private readonly int _processId;

        public ApplicationDialogFocusRestoreSession(int processId)
        {
            _processId = processId;
        }

        protected override void RestoreCore()
        {
            MacWindowFocusService.ActivateApplication(_processId);
        }
    }

    private sealed class EmptyDialogFocusRestoreSession : IDialogFocusRestoreSession
    {
        public void RestoreAfterDialog(string logContext)
        {
        }
    }
}
