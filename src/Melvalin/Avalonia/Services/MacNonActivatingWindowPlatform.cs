/*
 * Configures the native NSWindow behind an Avalonia window so that it either does not take focus
 * when shown or clicked, or does. The dylib and its one configure export are loaded lazily under a
 * lock into static fields. Attach runs Apply on every Opened event, and also right away if the
 * window is already visible. Apply and AllowActivation each set ShowActivated, then pass the
 * window handle with 1 or 0 to the native export. A missing handle, load errors and nonzero native
 * codes are all reported as false, and errors are logged.
 */
using Avalonia.Controls;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Provides native macOS focus isolation for floating windows.
/// </summary>
internal static class MacNonActivatingWindowPlatform
{
    private static readonly object Sync = new();
    /// <summary>
    /// Held in a static readonly field so the delegate passed to native code stays referenced for
    /// the life of the process.
    /// </summary>
    private static readonly NativeLogCallback LogCallback = OnNativeLog;
    private const string NativeLibraryRelativePath = "plugins/macos/system-audio-capture/libMelvalinMacSystemAudioCapture.dylib";
    private const string NsWindowDescriptor = "NSWindow";
    private static IntPtr _nativeLibrary;
    private static ConfigureNonActivatingWindowDelegate? _configureNonActivatingWindow;

    public static bool IsSupported => OperatingSystem.IsMacOS();

    public static void Attach(Window window)
    {
        if (!IsSupported)
        {
            return;
        }

        // Native handles can be created again whenever the window reopens, so the configuration is
        // reapplied on every Opened event.
        window.Opened += (_, _) => Apply(window);
        if (window.IsVisible)
        {
            Apply(window);
        }
    }

    public static bool Apply(Window window)
    {
        if (!IsSupported)
        {
            return false;
        }

        // ShowActivated is set before the handle check, so it still takes effect when no NSWindow
        // is available yet.
        window.ShowActivated = false;
        var handle = TryGetNsWindow(window);
        // Zero here means there is no handle, or the handle is not an NSWindow.
        if (handle == IntPtr.Zero)
        {
            return false;
        }

        return Configure(handle, true);
    }

    public static bool AllowActivation(Window window)
    {
        if (!IsSupported)
        {
            return false;
        }

        window.ShowActivated = true;
        var handle = TryGetNsWindow(window);
        if (handle == IntPtr.Zero)
        {
            return false;
        }

        return Configure(handle, false);
    }

    private static bool Configure(IntPtr handle, bool enabled)
    {
        try
        {
            EnsureLoaded();
            // The enabled flag is passed to native code as 1 or 0, and a return code of 0 means
            // success.
            var code = _configureNonActivatingWindow!(handle, enabled ? 1 : 0, LogCallback);
            if (code == 0)
            {
                return true;
            }

            LogHelper.Log($"macOS non-activating window configuration failed. code={code}");
            return false;
        }
        catch (Exception ex)
        {
            LogHelper.Log($"macOS non-activating window configuration failed: {ex.Message}", ex);
            return false;
        }
    }

    private static void EnsureLoaded()
    {
        lock (Sync)
        {
            // After the first successful load, later calls return here without loading the library
            // again.
            if (_nativeLibrary != IntPtr.Zero)
            {
                return;
            }

            var dylibPath = Path.Combine(AppContext.BaseDirectory, NativeLibraryRelativePath);
            if (!File.Exists(dylibPath))
            {
                throw new FileNotFoundException("macOS non-activating native library was not found.", dylibPath);
            }

            _nativeLibrary = NativeLibrary.Load(dylibPath);
            _configureNonActivatingWindow = Marshal.GetDelegateForFunctionPointer<ConfigureNonActivatingWindowDelegate>(
                NativeLibrary.GetExport(_nativeLibrary, "MelvalinMacConfigureNonActivatingWindow"));
        }
    }

    private static IntPtr TryGetNsWindow(Window window)
    {
        var handle = window.TryGetPlatformHandle();
        if (handle == null || handle.Handle == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        // The descriptor match ignores case; any other descriptor gives IntPtr.Zero.
        return string.Equals(handle.HandleDescriptor, NsWindowDescriptor, StringComparison.OrdinalIgnoreCase)
            ? handle.Handle
            : IntPtr.Zero;
    }

    /// <summary>
    /// Null pointers are ignored, and so is text that is empty or whitespace.
    /// </summary>
    private static void OnNativeLog(IntPtr message)
    {
        if (message == IntPtr.Zero)
        {
            return;
        }

        var text = Marshal.PtrToStringUTF8(message);
        if (!string.IsNullOrWhiteSpace(text))
        {
            LogHelper.Log($"[macOS non-activating window] {text}");
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NativeLogCallback(IntPtr message);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ConfigureNonActivatingWindowDelegate(
        IntPtr window,
        int enabled,
        NativeLogCallback logCallback);
}
