/*
 * Picks the macOS focus-restore platform on macOS and the default elsewhere, once, and forwards
 * Capture to it.
 */
namespace Melvalin.Avalonia.Services;

internal static class DialogFocusRestoreService
{
    private static readonly IDialogFocusRestorePlatform Platform =
        OperatingSystem.IsMacOS() ? new MacDialogFocusRestorePlatform() : new DefaultDialogFocusRestorePlatform();

    public static IDialogFocusRestoreSession Capture()
    {
        return Platform.Capture();
    }
}
