using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Windows that must not take activation from the program the user works in. macOS does it
/// through MacNonActivatingWindowPlatform; elsewhere the window is only shown without activation.
/// </summary>
internal static class NonActivatingWindowHelper
{
    public static void Attach(Window window, bool nonActivating)
    {
        if (MacNonActivatingWindowPlatform.IsSupported)
        {
            if (nonActivating)
                MacNonActivatingWindowPlatform.Attach(window);
            return;
        }

        window.ShowActivated = !nonActivating;
    }

    public static void Apply(Window window, bool nonActivating)
    {
        if (!nonActivating)
        {
            AllowActivation(window, nonActivating);
            return;
        }

        if (!MacNonActivatingWindowPlatform.Apply(window))
            window.ShowActivated = false;
    }

    public static void AllowActivation(Window window, bool nonActivating)
    {
        if (!MacNonActivatingWindowPlatform.AllowActivation(window))
            window.ShowActivated = true;
    }

    public static void ActivateWindow(Window window)
    {
        window.Activate();
    }

    /// <summary>
    /// Keeps the arrow cursor over the window except where insideTextInput says the I-beam
    /// belongs.
    /// </summary>
    public static void AttachArrowCursorOverride(Window window, Func<PixelPoint, bool> insideTextInput)
    {
        var arrow = new Cursor(StandardCursorType.Arrow);
        window.PointerMoved += (_, e) =>
        {
            var screenPoint = window.PointToScreen(e.GetPosition(window));
            window.Cursor = insideTextInput(screenPoint) ? null : arrow;
        };
    }
}

internal static class WindowOpacityService
{
    private static readonly IWindowOpacityPlatform Platform = OperatingSystem.IsMacOS()
        ? new MacWindowOpacityPlatform()
        : new DefaultWindowOpacityPlatform();

    public static void Apply(Window window, double opacity)
    {
        Platform.Apply(window, opacity);
    }
}

internal static class WindowResizeModeControllerFactory
{
    public static IWindowResizeModeController Create(Window window)
    {
        return OperatingSystem.IsMacOS()
            ? new MacWindowResizeModeController(window)
            : new DefaultWindowResizeModeController(window);
    }

    /// <summary>
    /// The borderless window gets a resizable frame while resize mode is on.
    /// </summary>
    private sealed class DefaultWindowResizeModeController : IWindowResizeModeController
    {
        private readonly Window _window;

        public DefaultWindowResizeModeController(Window window)
        {
            _window = window;
        }

        public void SetEnabled(bool enabled)
        {
            _window.CanResize = enabled;
            _window.WindowDecorations = enabled ? WindowDecorations.BorderOnly : WindowDecorations.None;
        }
    }
}

/// <summary>
/// A saved main-window position that lies on no current screen is reset to centred.
/// </summary>
internal static class StartupWindowPositionService
{
    public static bool ResetMainWindowPositionIfOutsideScreens(StartupVisualSettings settings, Screens screens)
    {
        if (settings.WindowLeft == -1 || settings.WindowTop == -1 || screens.ScreenCount == 0)
            return false;

        var position = new PixelPoint((int)Math.Round(settings.WindowLeft), (int)Math.Round(settings.WindowTop));
        foreach (var screen in screens.All)
        {
            if (screen.WorkingArea.Contains(position))
                return false;
        }

        settings.WindowLeft = -1;
        settings.WindowTop = -1;
        AppState.Config.SetDouble("WindowLeft", -1);
        AppState.Config.SetDouble("WindowTop", -1);
        AppState.Config.Save();
        return true;
    }
}
