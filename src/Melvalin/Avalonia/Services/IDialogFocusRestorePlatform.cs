/*
 * Capture returns a session whose RestoreAfterDialog is called after a dialog.
 */
namespace Melvalin.Avalonia.Services;

interface IDialogFocusRestorePlatform
{
    IDialogFocusRestoreSession Capture();
}

interface IDialogFocusRestoreSession
{
    void RestoreAfterDialog(string logContext);
}
