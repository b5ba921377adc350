/*
 * Toggles whether a macOS window lets mouse clicks pass through it, by calling an exported
 * function in a bundled native dylib. SetEnabled checks the OS and resolves the window's NSWindow
 * pointer from its Avalonia platform handle. It then loads the library under a lock on first use
 * and calls the export with a 1/0 flag and a logging callback. The library handle and delegate are
 * static, so every instance reuses the first successful load. Native error codes and thrown
 * exceptions are logged and turned into a false result instead of reaching the caller.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace Melvalin.Avalonia.Services;

internal sealed class MacWindowMousePassthroughPlatform : IWindowMousePassthroughPlatform
{
    private const string NativeLibraryRelativePath = "plugins/macos/system-audio-capture/libMelvalinMacSystemAudioCapture.dylib";
    private const string NsWindowDescriptor = "NSWindow";

    private static readonly object Sync = new();
    /// <summary>
    /// Held in a static readonly field so the delegate handed to native code stays referenced and
    /// is not garbage collected while native code may still call it.
    /// </summary>
    private static readonly NativeLogCallback LogCallback = OnNativeLog;
    /// <summary>
    /// Zero means the library has not been loaded yet, and EnsureLoaded uses it as its only flag.
    /// </summary>
    private static nint _nativeLibrary;
    private static SetWindowIgnoresMouseEventsDelegate? _setWindowIgnoresMouseEvents;

    public bool SetEnabled(Window window, bool enabled)
    {
        if (!OperatingSystem.IsMacOS())
            return false;

        var nsWindow = TryGetNsWindow(window);
        if (nsWindow == nint.Zero)
            return false;

        try
        {
            EnsureLoaded();
            // The null-forgiving call relies on EnsureLoaded having set the delegate just above.
            // Native code returns 0 for success, and any other code is logged with its value.
            var result = _setWindowIgnoresMouseEvents!(nsWindow, enabled ? 1 : 0, LogCallback);
            if (result == 0)
                return true;

            LogHelper.Log("macOS window mouse passthrough failed. code=" + result, null);
            return false;
        }
        catch (Exception ex)
        {
            LogHelper.Log("macOS window mouse passthrough failed: " + ex.Message, ex);
            return false;
        }
    }

    private static void EnsureLoaded()
    {
        lock (Sync)
        {
            // Checked inside the lock, so two threads racing here load the library only once.
            if (_nativeLibrary != nint.Zero)
                return;

            var libraryPath = Path.Combine(AppContext.BaseDirectory, NativeLibraryRelativePath);
            // The exception is caught by the caller and logged with the full path.
            if (!File.Exists(libraryPath))
                throw new FileNotFoundException("macOS window mouse passthrough native library was not found.", libraryPath);

            _nativeLibrary = NativeLibrary.Load(libraryPath);
            _setWindowIgnoresMouseEvents =
                Marshal.GetDelegateForFunctionPointer<SetWindowIgnoresMouseEventsDelegate>(
                    NativeLibrary.GetExport(_nativeLibrary, "MelvalinMacSetWindowIgnoresMouseEvents"));
        }
    }

    private static nint TryGetNsWindow(Window window)
    {
        var handle = window.TryGetPlatformHandle();
        if (handle == null || handle.Handle == nint.Zero)
            return nint.Zero;

        // Only an NSWindow handle (case-insensitive) is passed to native code. Any other handle
        // type yields zero, so callers skip the native call.
        if (!string.Equals(handle!.HandleDescriptor, NsWindowDescriptor, StringComparison.OrdinalIgnoreCase))
            return nint.Zero;

        return handle.Handle;
    }

    private static void OnNativeLog(nint message)
    {
        if (message == nint.Zero)
            return;

        // The pointer is read as a UTF-8 C string, and empty or whitespace-only messages are
        // dropped.
        var text = Marshal.PtrToStringUTF8(message);
        if (!string.IsNullOrWhiteSpace(text))
            LogHelper.Log("[macOS window mouse passthrough] " + text, null);
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NativeLogCallback(nint message);

    /// <summary>
    /// Cdecl signature matching the export. The flag goes over as an int (1 or 0) and the result is
    /// a status code.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SetWindowIgnoresMouseEventsDelegate(
        nint window,
        int enabled,
        NativeLogCallback logCallback);
}
