/*
 * Lets a dialog check cursor protection, suspend it while open, then restore it.
 */
namespace Melvalin.Avalonia.Services
{
    public interface IModalDialogCursorProtectionOwner
    {
        bool IsMouseCursorProtectionEnabledForDialog { get; }

        void SuspendMouseCursorProtectionForDialog();

        void RestoreMouseCursorProtectionAfterDialog();
    }
}
