/*
 * Shows a one-time style informational dialog on macOS about screen-sharing invisibility, owned by
 * the main window. It appears only when the config flag is true and the app is running on macOS.
 * It awaits the dialog, so the caller continues once the user closes it.
 */
using System;
using System.Threading.Tasks;
using Melvalin.Avalonia.Views;

namespace Melvalin.Avalonia.Services;

internal static class MacFirstStartInvisibilityNoticeService
{
    private const string ShowNoticeConfigKey = "ShowMacFirstStartInvisibilityNotice";
    private const string Title = "Невидимость";
    private const string Message =
        "В mac os невидимость при демонстрации экрана может работать не со всеми программами. Вам нужно проверить самостоятельно, что с конкретной программой невидимость работает.\n" +
        "Для этого запустите нужную программу и начните демонстрацию экрана для себя самого\n" +
        "С высокой долей вероятности невидимость будет работать в браузерах на основе движка Chromium, таких как Chrome, Yandex Browser, Edge и т.п.";

    public static async Task ShowAsync(Melvalin.Avalonia.Views.MainWindow mainWindow)
    {
        // The flag defaults to false, so the notice is skipped unless the key is explicitly set to
        // true.
        if (!AppState.Config.GetBool(ShowNoticeConfigKey, false))
            return;

        if (!OperatingSystem.IsMacOS())
            return;

        var dialog = MessageDialogWindow.CreateWithText(Title, Message);
        // The dialog's bool? result is ignored. Awaiting only delays the caller until the dialog
        // is closed.
        await OwnedDialogHelper.ShowDialogAsync<bool?>(dialog, mainWindow);
    }
}
