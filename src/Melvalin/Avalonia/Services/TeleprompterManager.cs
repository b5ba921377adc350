/*
 * Keeps one teleprompter window in a static field and sends every show, hide, text, style and
 * close request to it through UiSafe.Do. ShowOnUiThread creates the window when it is first
 * needed: TeleprompterNativeWindow on Windows, TeleprompterWindow elsewhere. It also re-applies
 * click-through, restores saved bounds after a manual hide, and raises the window above program
 * windows. Close and NotifyClosed drop the instance and set Disabled, which stops UpdateText; Show
 * still recreates the window. The setter methods do nothing while no window exists, and their
 * values are not kept for a window created later.
 */
namespace Melvalin.Avalonia.Services;

internal static class TeleprompterManager
{
    /// <summary>
    /// This is the single live window. It is null before the first show and after Close or
    /// NotifyClosed, and the next ShowOnUiThread builds a fresh one.
    /// </summary>
    private static Melvalin.Avalonia.Views.ITeleprompterWindow? _instance;
    /// <summary>
    /// Merges repeated raise requests. While one posted raise is waiting, further requests are
    /// dropped, so a burst of calls produces a single EnsureAboveProgramWindows.
    /// </summary>
    private static bool _ensureAboveQueued;

    /// <summary>
    /// Only this class sets it to true, in Close and NotifyClosed. Only UpdateText reads it, so
    /// Show and the setters still act while it is true.
    /// </summary>
    public static bool Disabled { get; set; }

    public static void Show(bool clickThrough)
    {
        UiSafe.Do(() => ShowOnUiThread(clickThrough));
    }

    public static void Hide()
    {
        var action = () =>
        {
            // A missing or already hidden window is left alone, so repeated Hide calls do not save
            // bounds again.
            if (_instance?.IsVisible == true)
            {
                _instance.SaveBoundsNow();
                _instance.Hide();
            }
        };

        UiSafe.Do(action);
    }

    public static void UpdateText(string text, bool clickThrough, bool startNewText = false, bool resizeEnabled = false)
    {
        // The check is repeated inside the action, so a Close that runs before the queued action
        // still stops the update.
        if (Disabled)
        {
            return;
        }

        UiSafe.Do(() =>
        {
            if (Disabled)
            {
                return;
            }

            ShowOnUiThread(clickThrough);
            // Each text update turns off close-on-outside-click and applies the given resize flag
            // before the new text is set. This overrides earlier calls to SetCloseOnOutsideClick
            // and SetResizeEnabled.
            _instance?.SetCloseOnOutsideClick(false);
            _instance?.SetResizeEnabled(resizeEnabled);
            _instance?.UpdatePrompterText(text, startNewText);
        }, global::Avalonia.Threading.DispatcherPriority.Normal);
    }

    public static void UpdateOpacity(double opacity)
    {
        // This and the setters below do nothing when no window exists.
        UiSafe.Do(() => _instance?.UpdateOpacity(opacity));
    }

    public static void UpdateFontSize(int fontSize)
    {
        UiSafe.Do(() => _instance?.SetFontSize(fontSize));
    }

    public static void UpdateScrollSpeed(int speed)
    {
        UiSafe.Do(() => _instance?.SetScrollSpeed(speed));
    }

    public static void SetRepeatMode(bool repeat)
    {
        UiSafe.Do(() => _instance?.SetRepeatMode(repeat));
    }

    public static void SetResizeEnabled(bool enabled)
    {
        UiSafe.Do(() => _instance?.SetResizeEnabled(enabled));
    }

    public static void SetCloseOnOutsideClick(bool enabled)
    {
        UiSafe.Do(() => _instance?.SetCloseOnOutsideClick(enabled));
    }

    public static void SaveBounds()
    {
        var action = () => { _instance?.SaveBoundsNow(); };

        UiSafe.Do(action);
    }

    public static void EnsureAboveProgramWindows()
    {
        var action = () =>
        {
            // The flag is cleared at the start of the posted callback, so a request that arrives
            // after the raise has run queues a new one.
            if (_ensureAboveQueued)
            {
                return;
            }

            _ensureAboveQueued = true;
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    _ensureAboveQueued = false;
                    if (_instance?.IsVisible == true)
                    {
                        _instance.EnsureAboveProgramWindows();
                    }
                },
                global::Avalonia.Threading.DispatcherPriority.Background);
        };

        UiSafe.Do(action);
    }

    public static void Close()
    {
        var action = () =>
        {
            if (_instance == null)
            {
                return;
            }

            // The field is cleared and Disabled is set before Close runs. A NotifyClosed fired
            // during closing then finds no match and returns early. Exceptions from Close are
            // swallowed, so the cleared state holds either way.
            var instance = _instance;
            _instance = null;
            Disabled = true;
            instance.SaveBoundsNow();
            try
            {
                instance.Close();
            }
            catch
            {
            }
        };

        UiSafe.Do(action);
    }

    public static void NotifyClosed(Melvalin.Avalonia.Views.ITeleprompterWindow window)
    {
        // A window that is no longer the current instance is ignored, so an old window's close
        // event cannot clear a newer window.
        if (!ReferenceEquals(_instance, window))
        {
            return;
        }

        _instance = null;
        Disabled = true;
    }

    private static void ShowOnUiThread(bool clickThrough)
    {
        // A freshly created window skips the RestoreFromConfig call below; only a reused, hidden
        // window gets it.
        var shouldRestoreFromConfig = false;
        if (_instance == null)
        {
            _instance = CreateWindow(clickThrough);
            shouldRestoreFromConfig = true;
        }
        else
        {
            _instance.SetClickThrough(clickThrough);
        }

        if (!_instance.IsVisible)
        {
            // After manual Hide(), restore last bounds from config before Show().
            if (!shouldRestoreFromConfig)
            {
                _instance.RestoreFromConfig();
            }

            _instance.Show();
            _instance.SetClickThrough(clickThrough);
        }

        // This runs on every show, visible or not, and directly rather than through the merged
        // queue in EnsureAboveProgramWindows.
        _instance.EnsureAboveProgramWindows();
    }

    private static Melvalin.Avalonia.Views.ITeleprompterWindow CreateWindow(bool clickThrough)
    {
        if (OperatingSystem.IsWindows())
        {
            return new Melvalin.Avalonia.Views.TeleprompterNativeWindow(clickThrough);
        }

        return new Melvalin.Avalonia.Views.TeleprompterWindow(clickThrough);
    }
}
