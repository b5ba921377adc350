using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Dialogs owned by a program window: they open over the owner, and an owner with cursor
/// protection has it suspended while the dialog is open.
/// </summary>
internal static class OwnedDialogHelper
{
    public static void AttachOwnedDialogBehavior(Window window)
    {
        IModalDialogCursorProtectionOwner? suspendedOwner = null;
        window.Opened += (_, _) =>
        {
            if (window.Owner is IModalDialogCursorProtectionOwner owner && owner.IsMouseCursorProtectionEnabledForDialog)
            {
                suspendedOwner = owner;
                owner.SuspendMouseCursorProtectionForDialog();
            }
        };
        window.Closed += (_, _) =>
        {
            suspendedOwner?.RestoreMouseCursorProtectionAfterDialog();
            suspendedOwner = null;
        };
    }

    public static void Configure(Window dialog, Window owner)
    {
        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        dialog.Topmost = owner.Topmost;
        dialog.ShowInTaskbar = false;
    }

    /// <summary>
    /// Without a visible owner the dialog is shown on its own and gives the default result.
    /// </summary>
    public static async Task<T> ShowDialogAsync<T>(Window dialog, Window? owner)
    {
        if (owner is { IsVisible: true })
        {
            Configure(dialog, owner);
            return await dialog.ShowDialog<T>(owner);
        }

        var closed = new TaskCompletionSource();
        dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.Closed += (_, _) => closed.TrySetResult();
        dialog.Show();
        await closed.Task;
        return default!;
    }

    public static void RestoreOwnerInteractivity(Window owner, bool activateOwner)
    {
        if (activateOwner && owner.IsVisible)
            owner.Activate();
    }
}
