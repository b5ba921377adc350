/*
 * Sets a sharing type on a window's native NSWindow through one function exported from the app's
 * native macOS dylib. The call takes a window handle, a sharing type code and a callback that
 * forwards native log messages to the app log. ApplyOrThrow resolves the handle from an Avalonia
 * window on the UI thread and throws on any failure, while TryRemove resolves the handle leniently
 * and reports failure as false. The library and its function delegate are loaded once under a lock
 * and held in static fields shared by all instances. Off macOS every method returns without
 * calling native code.
 */
using System;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Melvalin.Avalonia.Services;

internal sealed class MacScreenCaptureProtectionPlatform : IScreenCaptureProtectionPlatform
{
    private const string NativeLibraryRelativePath = "plugins/macos/system-audio-capture/libMelvalinMacSystemAudioCapture.dylib";
    private const string NsWindowDescriptor = "NSWindow";
    private static readonly object Sync = new();
    /// <summary>
    /// Held in a static field so the delegate stays reachable for the whole process; native code
    /// receives only a function pointer, which the garbage collector cannot see.
    /// </summary>
    private static readonly NativeLogCallback LogCallback = OnNativeLog;
    private static nint _nativeLibrary;
    private static SetWindowSharingTypeDelegate? _setWindowSharingType;

    public bool IsSupported => OperatingSystem.IsMacOS();

    public void ApplyOrThrow(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Window derives from TopLevel, so this just forwards to the TopLevel overload.
        ApplyOrThrow((TopLevel)window);
    }

    public void ApplyOrThrow(TopLevel topLevel)
    {
        ArgumentNullException.ThrowIfNull(topLevel);
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }

        // Called off the UI thread, this throws instead of touching the native window.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            throw new InvalidOperationException("NSWindow sharingType must be set on the Avalonia UI thread.");
        }

        ApplyHandleOrThrow(GetNsWindowOrThrow(topLevel));
    }

    public void ApplyHandleOrThrow(nint handle)
    {
        // A zero handle is a silent no-op here, unlike the TopLevel path, which throws when no
        // handle is available.
        if (!OperatingSystem.IsMacOS() || handle == nint.Zero)
        {
            return;
        }

        EnsureLoaded();
        // Sharing type code 0 is passed here and 1 in TryRemove; any nonzero return is treated as
        // failure.
        var result = _setWindowSharingType!(handle, 0, LogCallback);
        if (result != 0)
        {
            throw new InvalidOperationException("Failed to set NSWindow sharingType. code=" + result);
        }
    }

    public bool TryRemove(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (!OperatingSystem.IsMacOS())
        {
            return false;
        }

        // Unlike ApplyOrThrow, a missing or non-NSWindow handle gives false and no UI thread check
        // is made, though EnsureLoaded can still throw.
        var handle = TryGetNsWindow(window);
        if (handle == nint.Zero)
        {
            return false;
        }

        EnsureLoaded();
        return _setWindowSharingType!(handle, 1, LogCallback) == 0;
    }

    public bool TryGetLayeredStyle(Window window, out bool hasLayeredStyle, out long extendedStyle)
    {
        // There is no layered style to report here, so both outputs are zeroed and false is
        // returned.
        hasLayeredStyle = false;
        extendedStyle = 0L;
        return false;
    }

    private static void EnsureLoaded()
    {
        lock (Sync)
        {
            if (_nativeLibrary != nint.Zero)
            {
                return;
            }

            var libraryPath = System.IO.Path.Combine(AppContext.BaseDirectory, NativeLibraryRelativePath);
            if (!System.IO.File.Exists(libraryPath))
            {
                throw new System.IO.FileNotFoundException("macOS screen capture protection native library was not found.", libraryPath);
            }

            _nativeLibrary = System.Runtime.InteropServices.NativeLibrary.Load(libraryPath);
            _setWindowSharingType = System.Runtime.InteropServices.Marshal
                .GetDelegateForFunctionPointer<SetWindowSharingTypeDelegate>(
                    System.Runtime.InteropServices.NativeLibrary.GetExport(_nativeLibrary, "MelvalinMacSetWindowSharingType"));
        }
    }

    private static nint GetNsWindowOrThrow(TopLevel topLevel)
    {
        var handle = topLevel.TryGetPlatformHandle();
        if (handle is null)
        {
            throw new InvalidOperationException("Avalonia platform handle is not available.");
        }

        // The descriptor is compared case-insensitively; a zero handle and a wrong descriptor both
        // throw, naming the descriptor received or <null>.
        if (handle.Handle == nint.Zero ||
            !string.Equals(handle.HandleDescriptor, NsWindowDescriptor, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Expected NSWindow, got '" + (handle.HandleDescriptor ?? "<null>") + "'.");
        }

        return handle.Handle;
    }

    private static nint TryGetNsWindow(Window window)
    {
        var handle = window.TryGetPlatformHandle();
        if (handle is null || handle.Handle == nint.Zero)
        {
            return nint.Zero;
        }

        if (!string.Equals(handle.HandleDescriptor, NsWindowDescriptor, StringComparison.OrdinalIgnoreCase))
        {
            return nint.Zero;
        }

        return handle.Handle;
    }

    private static void OnNativeLog(nint message)
    {
        // Null pointers and blank messages are dropped; the text is decoded as UTF-8.
        if (message == nint.Zero)
        {
            return;
        }

        var text = System.Runtime.InteropServices.Marshal.PtrToStringUTF8(message);
        if (!string.IsNullOrWhiteSpace(text))
        {
            LogHelper.Log("[macOS screen capture protection] " + text);
        }
    }

    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private delegate void NativeLogCallback(nint message);

    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private delegate int SetWindowSharingTypeDelegate(nint window, int sharingType, NativeLogCallback logCallback);
}
