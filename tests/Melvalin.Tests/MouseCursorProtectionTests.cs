using Avalonia;
using Avalonia.Controls;
using Melvalin.Avalonia.Services;

namespace Melvalin.Tests;

public sealed class MouseCursorProtectionTests
{
    [Fact]
    public Task HookPressReachesTheProtectedWindowAsWindowPointAndLinuxRefusesProtection() => HeadlessUi.Run(() =>
    {
        var window = new Window { Width = 400, Height = 300, Position = new PixelPoint(100, 50) };
        window.Show();
        var protectedWindow = true;
        var calls = new List<string>();
        MouseCursorProtection.Attach(
            window,
            () => protectedWindow,
            point => point.Y < 20,
            point => { calls.Add($"click {point}"); return true; },
            _ => { },
            () => { },
            (x, y) => calls.Add($"screen down {x} {y}"),
            (x, y) => calls.Add($"screen up {x} {y}"),
            (_, _, _) => false,
            point => calls.Add($"down {point}"),
            point => calls.Add($"up {point}"),
            _ => false);

        // The window sits at 100,50, so a press at screen 130,90 becomes window point 30,40.
        var taken = MouseCursorProtection.HandleRealCursorLeftButtonDown(130, 90);
        MouseCursorProtection.HandleRealCursorLeftButtonUp(131, 91);
        // Point 50,20 is left of the window, so it goes to the screen handlers and is not taken.
        var takenOutside = MouseCursorProtection.HandleRealCursorLeftButtonDown(50, 20);
        MouseCursorProtection.HandleRealCursorLeftButtonUp(50, 20);
        protectedWindow = false;

        Assert.Equal((true, false), (taken, takenOutside));
        Assert.Equal(["down 30, 40", "click 30, 40", "up 31, 41", "screen down 50 20", "screen up 50 20"], calls);
        // Per the test name, protection is refused on Linux, so enabling returns false.
        Assert.False(MouseCursorProtection.SetEnabled(window, true));
        window.Close();
        return Task.CompletedTask;
    });
}
