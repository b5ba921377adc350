/*
 * Runs delegates on the Avalonia UI thread from any thread. The delegate runs inline when the
 * caller is already on that thread; otherwise the call blocks on, or posts to, the dispatcher.
 * Null delegates are ignored, and dispatcher errors are swallowed so callers never see them.
 */
using System;

namespace CyroBex.Utils;

using Avalonia.Threading;

public static class UiSafe
{
    public static void Do(Action action)
    {
        if (action == null) return;
        var dispatcher = Dispatcher.UIThread;
        if (dispatcher is null) return;
        
        if (dispatcher.CheckAccess()) { action(); return; }
        // Blocks the caller until the UI thread has run the action; any exception from the action
        // or the dispatcher is discarded.
        try { dispatcher.InvokeAsync(action).GetAwaiter().GetResult(); } catch { }
    }
    
    public static void DoAsync(Action action, DispatcherPriority? prio = null)
    {
        if (action == null) return;
        var dispatcher = Dispatcher.UIThread;
        if (dispatcher is null) return;
        
        if (dispatcher.CheckAccess()) { action(); return; }
        // Returns at once and the action runs later at the given priority, or Normal when none is
        // given.
        try { dispatcher.Post(action, prio ?? DispatcherPriority.Normal); } catch { }
    }
    
    /// <summary>
    /// The fallback is returned for a null func, a missing dispatcher or any exception.
    /// </summary>
    public static T? Do<T>(Func<T> func, DispatcherPriority prio, T? fallback = default)
    {
        if (func == null) return fallback;
        var dispatcher = Dispatcher.UIThread;
        if (dispatcher is null) return fallback;
        
        if (dispatcher.CheckAccess())
        {
            try { return func(); } catch { return fallback; }
        }
        
        try { return dispatcher.InvokeAsync<T>(func, prio).GetAwaiter().GetResult(); }
        catch { return fallback; }
    }
}
