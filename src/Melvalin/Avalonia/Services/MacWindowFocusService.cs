using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Native macOS focus: which app and window are frontmost, and handing focus back to them.
/// </summary>
internal static class MacWindowFocusService
{
    private const string ObjectiveCLibrary = "/usr/lib/libobjc.A.dylib";
    /// <summary>
    /// 1 &lt;&lt; 1 = 2, the flag passed to activateWithOptions: to bring the app forward over
    /// others.
    /// </summary>
    private const nint ActivateIgnoringOtherApps = 1 << 1;

    /// <summary>
    /// The frontmost app's process id, and this app's key window when this app is the frontmost one.
    /// </summary>
    public static (nint WindowHandle, int ProcessId) CaptureFocusTarget()
    {
        var workspace = Send(Class("NSWorkspace"), "sharedWorkspace");
        var frontmost = Send(workspace, "frontmostApplication");
        // With no frontmost application the process id is 0 and no message is sent.
        var processId = frontmost == 0 ? 0 : (int)Send(frontmost, "processIdentifier");
        // The key window is read only when this process is frontmost. For another app the handle
        // stays 0 and only its process id can be used to reactivate it.
        var keyWindow = processId == Environment.ProcessId ? Send(Send(Class("NSApplication"), "sharedApplication"), "keyWindow") : 0;
        return (keyWindow, processId);
    }

    public static nint TryGetNsWindowHandle(Window window)
    {
        var handle = window.TryGetPlatformHandle();
        // A handle of any other kind, or none, gives 0, which Focus treats as nothing to do.
        return handle != null && string.Equals(handle.HandleDescriptor, "NSWindow", StringComparison.Ordinal) ? handle.Handle : 0;
    }

    public static void Focus(Window window)
    {
        var nsWindow = TryGetNsWindowHandle(window);
        if (nsWindow == 0)
            return;

        // The application is activated before its window is ordered front and made key.
        SendWithArg(Send(Class("NSApplication"), "sharedApplication"), "activateIgnoringOtherApps:", 1);
        SendWithArg(nsWindow, "makeKeyAndOrderFront:", 0);
    }

    public static void ActivateApplication(int processId)
    {
        var application = SendWithArg(Class("NSRunningApplication"), "runningApplicationWithProcessIdentifier:", processId);
        if (application != 0)
            SendWithArg(application, "activateWithOptions:", ActivateIgnoringOtherApps);
    }

    private static nint Class(string name) => objc_getClass(name);

    /// <summary>
    /// Sending to a zero receiver returns 0 without calling the runtime, so nested Send calls stop
    /// quietly at the first missing object.
    /// </summary>
    private static nint Send(nint receiver, string selector) => receiver == 0 ? 0 : objc_msgSend(receiver, sel_registerName(selector));

    private static nint SendWithArg(nint receiver, string selector, nint argument)
        => receiver == 0 ? 0 : objc_msgSend_arg(receiver, sel_registerName(selector), argument);

    [DllImport(ObjectiveCLibrary)]
    private static extern nint objc_getClass(string name);

    [DllImport(ObjectiveCLibrary)]
    private static extern nint sel_registerName(string selectorName);

    [DllImport(ObjectiveCLibrary)]
    private static extern nint objc_msgSend(nint receiver, nint selector);

    /// <summary>
    /// The same native entry point, declared with one pointer-sized argument. The int process id
    /// and the flag are widened to nint.
    /// </summary>
    [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_arg(nint receiver, nint selector, nint argument);
}
