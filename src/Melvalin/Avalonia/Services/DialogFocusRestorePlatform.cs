/*
 * Default focus helpers: window focus calls Activate and then Focus, and dialog capture returns a
 * shared session whose restore does nothing.
 */
using Avalonia.Controls;

namespace Melvalin.Avalonia.Services;

internal sealed class DefaultWindowFocusRestorePlatform : IWindowFocusRestorePlatform
{
    public void Focus(Window window)
    {
        window.Activate();
        window.Focus();
    }
}

internal sealed class DefaultDialogFocusRestorePlatform : IDialogFocusRestorePlatform
{
    public IDialogFocusRestoreSession Capture()
    {
        return EmptySession;
    }

    private sealed class EmptyDialogFocusRestoreSession : IDialogFocusRestoreSession
    {
        public void RestoreAfterDialog(string logContext)
        {
        }
    }

    /// <summary>
    /// A single shared instance suffices because the session holds no state.
    /// </summary>
    private static readonly IDialogFocusRestoreSession EmptySession = new EmptyDialogFocusRestoreSession();
}
