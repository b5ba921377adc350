/*
 * Window base class whose constructor passes each instance to two helpers.
 */
using Avalonia.Controls;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

public class ProtectedWindow : Window
{
    public ProtectedWindow()
    {
        // The constructor runs before any Show call.
        ScreenCaptureProtection.ProtectBeforeShow(this);
        OwnedDialogHelper.AttachOwnedDialogBehavior(this);
    }
}
