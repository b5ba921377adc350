using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Hides the program's windows from screen capture through the platform's protection (macOS
/// here; other platforms have none and leave windows as they are). A failure is remembered and
/// reported to the user once.
/// </summary>
internal static class ScreenCaptureProtection
{
    private const string FailureTitle = "Невидимость";
    private const string FailureMessage = "Не удалось скрыть окна программы от демонстрации экрана. Окна могут быть видны при показе экрана.";

    private static readonly IScreenCaptureProtectionPlatform Platform = OperatingSystem.IsMacOS()
        ? new MacScreenCaptureProtectionPlatform()
        : new UnsupportedScreenCaptureProtectionPlatform();

    private static bool _failed;
    private static bool _failureShown;

    /// <summary>
    /// Windows are hidden from capture: the platform has protection and it has not failed.
    /// </summary>
    public static bool IsActive => Platform.IsSupported && !_failed;

    public static void ProtectBeforeShow(Window window)
    {
        if (!Platform.IsSupported)
            return;

        window.Opened += (_, _) => Apply(() => Platform.ApplyOrThrow(window));
    }

    public static void ProtectComboBoxFromCapture(ComboBox comboBox)
    {
        if (!Platform.IsSupported)
            return;

        comboBox.DropDownOpened += (_, _) =>
        {
            if (TopLevel.GetTopLevel(comboBox) is { } topLevel)
                Apply(() => Platform.ApplyOrThrow(topLevel));
        };
    }

    public static bool TryGetLayeredStyle(Window window, out bool hasLayeredStyle, out long extendedStyle)
    {
        return Platform.TryGetLayeredStyle(window, out hasLayeredStyle, out extendedStyle);
    }

    public static async Task ShowFailureMessageIfNeededAsync(Window? owner)
    {
        if (!_failed || _failureShown)
            return;

        _failureShown = true;
        var dialog = MessageDialogWindow.CreateWithText(FailureTitle, FailureMessage);
        await OwnedDialogHelper.ShowDialogAsync<bool?>(dialog, owner);
    }

    private static void Apply(Action apply)
    {
        try
        {
            apply();
        }
        catch (Exception ex)
        {
            _failed = true;
            LogHelper.Log("[CaptureProtection] Не удалось защитить окно от захвата экрана: " + ex.Message, ex);
        }
    }
}
