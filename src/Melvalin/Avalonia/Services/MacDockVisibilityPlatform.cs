/*
 * Switches the macOS Dock icon on or off at runtime by setting the NSApplication activation policy
 * through raw Objective-C runtime calls. CreatePlatformOptions supplies the startup value from the
 * "ShowInTaskBar" setting. Apply changes it later and returns whether the policy call went
 * through.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Threading;

namespace Melvalin.Avalonia.Services;

internal static class MacDockVisibilityPlatform
{
    /// <summary>
    /// Regular shows the app in the Dock and app switcher. Accessory hides the Dock icon while
    /// still allowing windows.
    /// </summary>
    private const int NSApplicationActivationPolicyRegular = 0;
    private const int NSApplicationActivationPolicyAccessory = 1;
    private const string ObjectiveCLibrary = "libobjc.A.dylib";

    public static bool IsSupported => OperatingSystem.IsMacOS();

    /// <summary>
    /// A missing "ShowInTaskBar" key means no Dock icon at startup.
    /// </summary>
    public static MacOSPlatformOptions CreatePlatformOptions(JsonConfigStore config)
    {
        ArgumentNullException.ThrowIfNull(config);
        return new MacOSPlatformOptions
        {
            ShowInDock = config.GetBool("ShowInTaskBar", false),
            DisableAvaloniaAppDelegate = true
        };
    }

    public static bool Apply(bool showInDock)
    {
        // Returns false on other operating systems without touching the Objective-C runtime.
        if (!IsSupported)
            return false;

        // Runs ApplyCore through UiSafe.Do, with a fallback lambda that yields false.
        return UiSafe.Do(() => ApplyCore(showInDock), default, () => false);
    }

    private static bool ApplyCore(bool showInDock)
    {
        try
        {
            var applicationClass = objc_getClass("NSApplication");
            if (applicationClass == IntPtr.Zero)
            {
                LogHelper.Log("[MacDockVisibility] NSApplication class was not found.");
                return false;
            }

            // The shared application is obtained by sending "sharedApplication" to the
            // NSApplication class.
            var sharedApplication = IntPtr_objc_msgSend(
                applicationClass,
                sel_registerName("sharedApplication"));
            if (sharedApplication == IntPtr.Zero)
            {
                LogHelper.Log("[MacDockVisibility] Shared NSApplication was not found.");
                return false;
            }

            // For example, showInDock false selects policy 1 (Accessory), which is passed as a
            // pointer-sized argument to "setActivationPolicy:".
            var activationPolicy = showInDock
                ? NSApplicationActivationPolicyRegular
                : NSApplicationActivationPolicyAccessory;
            Void_objc_msgSend_IntPtr(
                sharedApplication,
                sel_registerName("setActivationPolicy:"),
                (IntPtr)activationPolicy);

            LogHelper.Log($"[MacDockVisibility] Applied Dock visibility. showInDock={showInDock}");
            return true;
        }
        catch (Exception ex)
        {
            LogHelper.Log("[MacDockVisibility] Failed to apply Dock visibility: " + ex.Message, ex);
            return false;
        }
    }

    [DllImport(ObjectiveCLibrary, EntryPoint = "objc_getClass")]
    private static extern IntPtr objc_getClass(string name);

    [DllImport(ObjectiveCLibrary, EntryPoint = "sel_registerName")]
    private static extern IntPtr sel_registerName(string selectorName);

    /// <summary>
    /// objc_msgSend is bound twice with different signatures, so that each call's return and
    /// argument types match the selector being sent.
    /// </summary>
    [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
    private static extern IntPtr IntPtr_objc_msgSend(IntPtr receiver, IntPtr selector);

    [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
    private static extern void Void_objc_msgSend_IntPtr(IntPtr receiver, IntPtr selector, IntPtr value);
}
