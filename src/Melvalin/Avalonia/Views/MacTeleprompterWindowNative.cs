/*
 * Makes a window ignore mouse events or keeps it above other windows on macOS by calling into a
 * native library. Each public call first checks the OS. It then resolves the window's NSWindow
 * handle, loads the library and its two exports once under a lock, and runs the matching native
 * function. A native return of 0 means success. Any other code, a missing handle or an exception
 * is logged through LogHelper and becomes false. Both native functions receive the same static log
 * callback.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Helpers for setting native macOS window properties on Avalonia windows.
/// </summary>
internal static class MacTeleprompterWindowNative
{
    /// <summary>
    /// Resolved against AppContext.BaseDirectory and checked for existence before loading.
    /// </summary>
    private const string NativeLibraryRelativePath = "plugins/macos/system-audio-capture/libMelvalinMacSystemAudioCapture.dylib";
    private const string NsWindowDescriptor = "NSWindow";
    private static readonly object Sync = new();
    /// <summary>
    /// Held in a static field so the delegate handed to native code is not garbage-collected while
    /// native code may still call it.
    /// </summary>
    private static readonly NativeLogCallback LogCallback = OnNativeLog;
    /// <summary>
    /// Non-zero marks the library as loaded, after which EnsureLoaded returns at once.
    /// </summary>
    private static nint _nativeLibrary;
    private static ConfigureTeleprompterWindowDelegate? _configureTeleprompterWindow;
    private static EnsureTeleprompterWindowAboveDelegate? _ensureTeleprompterWindowAbove;

    public static bool SetClickThrough(Window window, bool enabled)
    {
        if (!OperatingSystem.IsMacOS())
            return false;

        return TryInvoke(window, nsWindow =>
        {
            // Passes enabled as 1 or 0 for the native int flag. The delegate is set here because
            // TryInvoke calls EnsureLoaded before running the action.
            return _configureTeleprompterWindow!(nsWindow, enabled ? 1 : 0, LogCallback);
        });
    }

    public static bool EnsureTopMost(Window window)
    {
        if (!OperatingSystem.IsMacOS())
            return false;

        return TryInvoke(window, nsWindow =>
        {
            return _ensureTeleprompterWindowAbove!(nsWindow, LogCallback);
        });
    }

    /// <summary>
    /// The handle is looked up before loading, so a window without an NSWindow handle returns false
    /// without touching the library.
    /// </summary>
    private static bool TryInvoke(Window window, Func<nint, int> action)
    {
        try
        {
            var nsWindow = TryGetNsWindow(window);
            if (nsWindow == nint.Zero)
                return false;

            EnsureLoaded();
            var result = action(nsWindow);
            if (result == 0)
                return true;

            LogHelper.Log("macOS teleprompter native call failed. code=" + result, null);
            return false;
        }
        catch (Exception ex)
        {
            LogHelper.Log("macOS teleprompter native call failed: " + ex.Message, ex);
            return false;
        }
    }

    private static void EnsureLoaded()
    {
        lock (Sync)
        {
            // The check sits inside the lock, so concurrent first calls load the library only
            // once.
            if (_nativeLibrary != nint.Zero)
                return;

            var libraryPath = Path.Combine(AppContext.BaseDirectory, NativeLibraryRelativePath);
            // The exception is caught by TryInvoke, which logs it and returns false.
            if (!File.Exists(libraryPath))
                throw new FileNotFoundException("macOS teleprompter native library was not found.", libraryPath);

            _nativeLibrary = NativeLibrary.Load(libraryPath);
            _configureTeleprompterWindow = Marshal.GetDelegateForFunctionPointer<ConfigureTeleprompterWindowDelegate>(
                NativeLibrary.GetExport(_nativeLibrary, "MelvalinMacConfigureTeleprompterWindow"));
            _ensureTeleprompterWindowAbove = Marshal.GetDelegateForFunctionPointer<EnsureTeleprompterWindowAboveDelegate>(
                NativeLibrary.GetExport(_nativeLibrary, "MelvalinMacEnsureTeleprompterWindowAbove"));
        }
    }

    private static nint TryGetNsWindow(Window window)
    {
        var platformHandle = window.TryGetPlatformHandle();
        if (platformHandle == null || platformHandle.Handle == nint.Zero)
            return nint.Zero;

        // Only a handle described as NSWindow is accepted, compared case-insensitively. Any other
        // descriptor yields zero.
        return string.Equals(platformHandle.HandleDescriptor, NsWindowDescriptor, StringComparison.OrdinalIgnoreCase)
            ? platformHandle.Handle
            : nint.Zero;
    }

    /// <summary>
    /// Called from native code with a pointer to a UTF-8 string. Null pointers and blank text are
    /// dropped.
    /// </summary>
    private static void OnNativeLog(nint message)
    {
        if (message == nint.Zero)
            return;

        var text = Marshal.PtrToStringUTF8(message);
        if (!string.IsNullOrWhiteSpace(text))
            LogHelper.Log("[macOS teleprompter] " + text, null);
    }

    /// <summary>
    /// Cdecl matches the C exports. TryInvoke treats any non-zero return as an error code.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ConfigureTeleprompterWindowDelegate(nint window, int ignoresMouseEvents, NativeLogCallback logCallback);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int EnsureTeleprompterWindowAboveDelegate(nint window, NativeLogCallback logCallback);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NativeLogCallback(nint message);
}
