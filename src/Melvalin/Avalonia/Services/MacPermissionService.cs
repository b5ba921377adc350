/*
 * Reports and requests macOS privacy permissions by calling two functions exported from a native
 * dylib that ships under the app's base directory. Every public query checks the OS first: off
 * macOS nothing is loaded, the state list is empty and each permission counts as granted. On
 * macOS, EnsureLoaded loads the library once under a lock and caches two delegates in static
 * fields that later calls share. Status calls map the native code to a bool, and the fixed list of
 * four required permissions is paired with localized texts and logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Melvalin.Avalonia.Services;

internal static class MacPermissionService
{
    /// <summary>
    /// Resolved against AppContext.BaseDirectory; the screen capture protection code loads the same
    /// relative path separately, with its own handle.
    /// </summary>
    private const string NativeLibraryRelativePath = "plugins/macos/system-audio-capture/libMelvalinMacSystemAudioCapture.dylib";
    private static readonly object Sync = new();
    /// <summary>
    /// Zero until EnsureLoaded succeeds; a nonzero value is what marks the library and both
    /// delegates as loaded.
    /// </summary>
    private static nint _nativeLibrary;
    private static GetPermissionStatusDelegate? _getPermissionStatus;
    private static RequestPermissionDelegate? _requestPermission;

    /// <summary>
    /// The order here sets the order of the returned and logged states; entries hold translation
    /// keys rather than text, so the text follows the UI language at query time.
    /// </summary>
    private static readonly MacPermissionDefinition[] RequiredPermissions =
    [
        new(
            MacPermissionKind.Microphone,
            "mac_permissions_microphone_name",
            "mac_permissions_microphone_description"),
        new(
            MacPermissionKind.ScreenAndSystemAudio,
            "mac_permissions_screen_audio_name",
            "mac_permissions_screen_audio_description"),
        new(
            MacPermissionKind.Accessibility,
            "mac_permissions_accessibility_name",
            "mac_permissions_accessibility_description"),
        new(
            MacPermissionKind.InputMonitoring,
            "mac_permissions_input_monitoring_name",
            "mac_permissions_input_monitoring_description")
    ];

    public static IReadOnlyList<MacPermissionState> GetRequiredPermissionStates()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return [];
        }

        EnsureLoaded();

        // Each permission is queried separately through IsPermissionGranted, so one unexpected
        // native code throws and no partial list is returned.
        var states = RequiredPermissions
            .Select(permission => new MacPermissionState(
                permission.Kind,
                ChatWindow.Localization.TranslationManager.GetUiTranslation(permission.DisplayNameKey),
                ChatWindow.Localization.TranslationManager.GetUiTranslation(permission.DescriptionKey),
                IsPermissionGranted(permission.Kind)))
            .ToList();
        LogHelper.Log($"[MacPermissions] Required states. baseDir={AppContext.BaseDirectory}, " +
                      string.Join(", ", states.Select(permission => $"{permission.Kind}={(permission.IsGranted ? "granted" : "missing")}")));

        return states;
    }

    public static bool AreAllRequiredPermissionsGranted()
    {
        // Off macOS this short-circuits to true without loading anything; on macOS it also logs,
        // and it can throw if the library is missing or a status code is not 0 or 1.
        return !OperatingSystem.IsMacOS() || GetRequiredPermissionStates().All(permission => permission.IsGranted);
    }

    public static bool IsPermissionGranted(MacPermissionKind kind)
    {
        if (!OperatingSystem.IsMacOS())
        {
            // Off macOS every permission is reported as granted, so callers never block on it.
            return true;
        }

        EnsureLoaded();
        // The enum's numeric value is the code the native function receives; checked makes an
        // out-of-range value throw OverflowException instead of wrapping.
        var result = _getPermissionStatus!(checked((int)kind));
        return DecodeStatusResult(kind, result);
    }

    public static void RequestPermission(MacPermissionKind kind)
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }

        EnsureLoaded();
        var result = _requestPermission!(checked((int)kind));
        // Only negative codes count as failure; zero or positive just means the request was made,
        // so the grant itself must be read back with IsPermissionGranted.
        if (result < 0)
        {
            throw new InvalidOperationException($"macOS permission request failed. permission={kind}, code={result}");
        }
    }

    public static void OpenSystemSettingsPane(MacPermissionKind kind)
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }

        // UseShellExecute is needed so the OS resolves the settings URI scheme instead of treating
        // it as an executable path.
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(GetSystemSettingsUri(kind))
            {
                UseShellExecute = true
            });
    }

    /// <summary>
    /// Builds the URI without any OS check; an enum value outside the four known kinds throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static string GetSystemSettingsUri(MacPermissionKind kind)
    {
        var settingsAnchor = kind switch
        {
            MacPermissionKind.Microphone => "Privacy_Microphone",
            MacPermissionKind.ScreenAndSystemAudio => "Privacy_ScreenCapture",
            MacPermissionKind.Accessibility => "Privacy_Accessibility",
            MacPermissionKind.InputMonitoring => "Privacy_ListenEvent",
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown macOS permission.")
        };

        return $"x-apple.systempreferences:com.apple.preference.security?{settingsAnchor}";
    }

    private static bool DecodeStatusResult(MacPermissionKind kind, int result)
    {
        // Native code 1 means granted and 0 means not; any other value, such as -1, is treated as
        // a failed query and throws.
        return result switch
        {
            0 => false,
            1 => true,
            _ => throw new InvalidOperationException($"macOS permission status failed. permission={kind}, code={result}")
        };
    }

    private static void EnsureLoaded()
    {
        lock (Sync)
        {
            // The handle is checked inside the lock, so concurrent first callers load the library
            // only once.
            if (_nativeLibrary != nint.Zero)
            {
                return;
            }

            var libraryPath = Path.Combine(AppContext.BaseDirectory, NativeLibraryRelativePath);
            // A missing file surfaces as FileNotFoundException carrying the full path, rather than
            // as a lower-level load error.
            if (!File.Exists(libraryPath))
            {
                throw new FileNotFoundException("macOS permission native library was not found.", libraryPath);
            }

            LogHelper.Log($"[MacPermissions] Loading native library. path={libraryPath}");
            _nativeLibrary = NativeLibrary.Load(libraryPath);
            _getPermissionStatus = Marshal.GetDelegateForFunctionPointer<GetPermissionStatusDelegate>(
                NativeLibrary.GetExport(_nativeLibrary, "MelvalinMacGetPermissionStatus"));
            _requestPermission = Marshal.GetDelegateForFunctionPointer<RequestPermissionDelegate>(
                NativeLibrary.GetExport(_nativeLibrary, "MelvalinMacRequestPermission"));
        }
    }

    private sealed record MacPermissionDefinition(
        MacPermissionKind Kind,
        string DisplayNameKey,
        string DescriptionKey);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetPermissionStatusDelegate(int permission);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int RequestPermissionDelegate(int permission);
}
