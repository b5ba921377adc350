/*
 * Switches one window between a decorated, resizable mode and an undecorated, fixed-size mode. It
 * first sets Avalonia's WindowDecorations and CanResize, then sets the matching native flag on the
 * NSWindow through a dylib export. Each instance is bound to the window given to its constructor.
 * The native library handle and delegate are static and loaded lazily under a lock, so all
 * instances share one load. Native status codes and exceptions are logged and never reach the
 * caller.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace Melvalin.Avalonia.Services;

internal sealed class MacWindowResizeModeController : IWindowResizeModeController
{
    private const string NativeLibraryRelativePath = "plugins/macos/system-audio-capture/libMelvalinMacSystemAudioCapture.dylib";
    private const string NsWindowDescriptor = "NSWindow";

    private static readonly object Sync = new();
    private static readonly NativeLogCallback LogCallback = OnNativeLog;
    private static nint _nativeLibrary;
    private static SetWindowResizableDelegate? _setWindowResizable;

    private readonly Window _window;

    public MacWindowResizeModeController(Window window)
    {
        _window = window;
    }

    public void SetEnabled(bool enabled)
    {
        // Enabling sets decorations before CanResize, and disabling reverses that order. In both
        // cases the native call comes last, after Avalonia's properties have changed.
        if (enabled)
        {
            _window.WindowDecorations = WindowDecorations.Full;
            _window.CanResize = true;
            ApplyNative(enabled: true);
            return;
        }

        _window.CanResize = false;
        _window.WindowDecorations = WindowDecorations.None;
        ApplyNative(enabled: false);
    }

    private void ApplyNative(bool enabled)
    {
        // With no NSWindow handle, for example on another platform or before the window exists,
        // only the Avalonia properties change.
        var nsWindow = TryGetNsWindow(_window);
        if (nsWindow == nint.Zero)
            return;

        try
        {
            EnsureLoaded();
            // The flag goes to native code as 1 or 0. A nonzero result is a native status code,
            // which is logged only.
            var result = _setWindowResizable!(nsWindow, enabled ? 1 : 0, LogCallback);
            if (result != 0)
                LogHelper.Log("macOS window resize mode failed. code=" + result, null);
        }
        catch (Exception ex)
        {
            LogHelper.Log("macOS window resize mode failed: " + ex.Message, ex);
        }
    }

    private static void EnsureLoaded()
    {
        lock (Sync)
        {
            // Checked again inside the lock, so concurrent callers load the library once.
            if (_nativeLibrary != nint.Zero)
                return;

            var libraryPath = Path.Combine(AppContext.BaseDirectory, NativeLibraryRelativePath);
            if (!File.Exists(libraryPath))
                throw new FileNotFoundException("macOS window resize mode native library was not found.", libraryPath);

            _nativeLibrary = NativeLibrary.Load(libraryPath);
            _setWindowResizable = Marshal.GetDelegateForFunctionPointer<SetWindowResizableDelegate>(
                NativeLibrary.GetExport(_nativeLibrary, "MelvalinMacSetWindowResizable"));
        }
    }

    private static nint TryGetNsWindow(Window window)
    {
        var handle = window.TryGetPlatformHandle();
        if (handle == null || handle.Handle == nint.Zero)
            return nint.Zero;

        // The case-insensitive match on the NSWindow descriptor keeps other platform handle kinds
        // away from the native function.
        if (!string.Equals(handle!.HandleDescriptor, NsWindowDescriptor, StringComparison.OrdinalIgnoreCase))
            return nint.Zero;

        return handle.Handle;
    }

    private static void OnNativeLog(nint message)
    {
        if (message == nint.Zero)
            return;

        // Blank messages from native code are dropped instead of logged.
        var text = Marshal.PtrToStringUTF8(message);
        if (!string.IsNullOrWhiteSpace(text))
            LogHelper.Log("[macOS window resize mode] " + text, null);
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NativeLogCallback(nint message);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SetWindowResizableDelegate(
        nint window,
        int enabled,
        NativeLogCallback logCallback);
}
