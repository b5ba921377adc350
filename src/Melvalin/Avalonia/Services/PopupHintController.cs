/*
 * Opens and closes hint popups beside a target control, running each change through UiSafe.Do,
 * with one switch that blocks every hint from opening.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Melvalin.Avalonia.Services;

sealed class PopupHintController
{
    public bool IsEnabled { get; private set; } = true;

    public void SetEnabled(bool enabled)
    {
        IsEnabled = enabled;
    }

    public void Show(Popup popup, Control placementTarget, Action? configure = null,
        bool allowDisabled = false, Func<bool>? canShow = null)
    {
        UiSafe.Do(popup, () =>
        {
            // Any failed check closes the popup instead of leaving an earlier hint open;
            // allowDisabled lets hints show over disabled targets.
            if (!IsEnabled || !placementTarget.IsVisible || (!allowDisabled && !placementTarget.IsEnabled) || canShow?.Invoke() == false)
            {
                popup.IsOpen = false;
                return;
            }

            // configure runs before the popup opens, so content and placement are set before it
            // appears.
            configure?.Invoke();
            popup.IsOpen = true;
        });
    }

    public static void Hide(Popup popup)
    {
        UiSafe.Do(popup, () => popup.IsOpen = false);
    }
}
