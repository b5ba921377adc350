/*
 * Sets window opacity on macOS through a native dylib export and resets Avalonia's own Opacity to
 * 1, so only the clamped native value applies. Each window gets one state object in a
 * ConditionalWeakTable, which holds windows weakly, so the state lives only as long as its window.
 * Apply clamps the value, stores it on the state and pushes it to the native window at once. The
 * state also listens to Opened and re-applies the stored value there, which covers calls made
 * before a native window handle exists. Failures are logged, never thrown.
 */
using System;
using System.Runtime.CompilerServices;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace Melvalin.Avalonia.Services;

internal sealed class MacWindowOpacityPlatform : IWindowOpacityPlatform
{
    private const string NativeLibraryRelativePath = "plugins/macos/system-audio-capture/libMelvalinMacSystemAudioCapture.dylib";
    private const string NsWindowDescriptor = "NSWindow";

    private static readonly object Sync = new();
    /// <summary>
    /// GetValue runs CreateState only the first time a window is seen, so the Opened handler is
    /// attached once per window.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, WindowOpacityState> WindowStates = new();
    private static readonly NativeLogCallback LogCallback = OnNativeLog;
    private static nint _nativeLibrary;
    private static SetWindowOpacityDelegate? _setWindowOpacity;

    public void Apply(Window window, double opacity)
    {
        ArgumentNullException.ThrowIfNull(window);

        // Values outside the range are pulled to its ends, e.g. 0.05 becomes 0.20 and 1.5 becomes
        // 1.0.
        var clampedOpacity = MainVisualSettingsStore.ClampWindowOpacity(opacity);
        window.Opacity = 1;
        var state = WindowStates.GetValue(window, CreateState);
        state.Opacity = clampedOpacity;
        state.Apply();
    }

    private static WindowOpacityState CreateState(Window window)
    {
        var state = new WindowOpacityState(window);
        // If Apply runs before the window has an NSWindow handle, ApplyNative returns silently and
        // this handler applies the latest stored Opacity when the window opens.
        window.Opened += state.OnOpened;
        return state;
    }

    private static void ApplyNative(Window window, double opacity)
    {
        // No handle means nothing to change, and the library is not loaded in that case.
        var nsWindow = TryGetNsWindow(window);
        if (nsWindow == nint.Zero)
            return;

        EnsureLoaded();
        // Opacity is passed as a double, and a nonzero status code is only logged.
        var result = _setWindowOpacity!(nsWindow, opacity, LogCallback);
        if (result != 0)
            LogHelper.Log("macOS window opacity failed. code=" + result, null);
    }

    private static void EnsureLoaded()
    {
        lock (Sync)
        {
            if (_nativeLibrary != nint.Zero)
                return;

            var libraryPath = Path.Combine(AppContext.BaseDirectory, NativeLibraryRelativePath);
            if (!File.Exists(libraryPath))
                throw new FileNotFoundException("macOS window opacity native library was not found.", libraryPath);

            _nativeLibrary = NativeLibrary.Load(libraryPath);
            _setWindowOpacity = Marshal.GetDelegateForFunctionPointer<SetWindowOpacityDelegate>(
                NativeLibrary.GetExport(_nativeLibrary, "MelvalinMacSetWindowOpacity"));
        }
    }

    private static nint TryGetNsWindow(Window window)
    {
        var handle = window.TryGetPlatformHandle();
        if (handle == null || handle.Handle == nint.Zero)
            return nint.Zero;

        if (!string.Equals(handle!.HandleDescriptor, NsWindowDescriptor, StringComparison.OrdinalIgnoreCase))
            return nint.Zero;

        return handle.Handle;
    }

    private static void OnNativeLog(nint message)
    {
        if (message == nint.Zero)
            return;

        var text = Marshal.PtrToStringUTF8(message);
        if (!string.IsNullOrWhiteSpace(text))
            LogHelper.Log("[macOS window opacity] " + text, null);
    }

    private sealed class WindowOpacityState
    {
        private readonly Window _window;

        public WindowOpacityState(Window window)
        {
            _window = window;
        }

        /// <summary>
        /// Defaults to 1 (fully opaque) until Apply stores a clamped value.
        /// </summary>
        public double Opacity { get; set; } = 1;

        public void OnOpened(object? sender, EventArgs e)
        {
            Apply();
        }

        /// <summary>
        /// Catches exceptions from a missing library or a failed load or export lookup, so neither
        /// Apply nor the Opened event handler throws.
        /// </summary>
        public void Apply()
        {
            try
            {
                ApplyNative(_window, Opacity);
            }
            catch (Exception ex)
            {
                LogHelper.Log("macOS window opacity failed: " + ex.Message, ex);
            }
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NativeLogCallback(nint message);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SetWindowOpacityDelegate(
        nint window,
        double opacity,
        NativeLogCallback logCallback);
}
