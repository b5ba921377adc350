using Avalonia;
using Avalonia.Threading;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Runs UI work on the UI thread and logs its exceptions instead of letting them escape. Work
/// without a result is posted from other threads; work with a result waits for it.
/// </summary>
internal static class UiSafe
{
    /// <summary>
    /// On the UI thread the action runs inline whatever the priority. From another thread it is
    /// queued, and this returns before it runs.
    /// </summary>
    public static void Do(Action action, DispatcherPriority priority = default)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            Run(action);
            return;
        }

        Dispatcher.UIThread.Post(() => Run(action), priority == default ? DispatcherPriority.Normal : priority);
    }

    /// <summary>
    /// From another thread this blocks until the UI thread has run the action, at Send priority by
    /// default. Any failure returns defaultValue() when given, otherwise default(T).
    /// </summary>
    public static T Do<T>(Func<T> action, DispatcherPriority priority, Func<T>? defaultValue = null)
    {
        try
        {
            return Dispatcher.UIThread.CheckAccess()
                ? action()
                : Dispatcher.UIThread.Invoke(action, priority == default ? DispatcherPriority.Send : priority);
        }
        catch (Exception ex)
        {
            LogHelper.Log("[UiSafe] UI action failed: " + ex.Message, ex);
            return defaultValue != null ? defaultValue() : default!;
        }
    }

    /// <summary>
    /// Does nothing when the control is null.
    /// </summary>
    public static void Do(AvaloniaObject? control, Action action)
    {
        if (control == null)
            return;

        // The control only gates the call. The action is posted at Normal priority.
        Do(action);
    }

    public static T Do<T>(AvaloniaObject? control, Func<T> action, Func<T>? defaultValue = null)
    {
        if (control == null)
            return defaultValue != null ? defaultValue() : default!;

        return Do(action, DispatcherPriority.Send, defaultValue);
    }

    public static async Task DoAndWaitAsync(Action action, DispatcherPriority priority = default,
        CancellationToken cancellationToken = default)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            Run(action);
            return;
        }

        // Run catches the action's exceptions, so the awaited task fails only through cancellation
        // or the dispatcher.
        await Dispatcher.UIThread.InvokeAsync(() => Run(action),
            priority == default ? DispatcherPriority.Normal : priority, cancellationToken);
    }

    /// <summary>
    /// Unlike the other members, exceptions from action are not caught. On the UI thread a
    /// synchronous throw reaches the caller directly.
    /// </summary>
    public static Task RunOnUiAsync(Func<Task> action)
    {
        return Dispatcher.UIThread.CheckAccess() ? action() : Dispatcher.UIThread.InvokeAsync(action);
    }

    public static Task<T> RunOnUiAsync<T>(Func<Task<T>> action)
    {
        return Dispatcher.UIThread.CheckAccess() ? action() : Dispatcher.UIThread.InvokeAsync(action);
    }

    private static void Run(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            LogHelper.Log("[UiSafe] UI action failed: " + ex.Message, ex);
        }
    }
}
