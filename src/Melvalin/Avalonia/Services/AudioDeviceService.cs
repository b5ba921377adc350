/*
 * Wraps a platform-specific device provider, chosen once at type initialization, and matches
 * stored device settings against active devices. Lookups and availability checks go to the
 * provider. FindOptionByIdOrName matches by id first and falls back to display name.
 * EnsureConfiguredDeviceNames uses that matching to rewrite the stored microphone and speaker id
 * and name to the matched device's exact values, and saves the store only when something changed.
 */
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

internal static class AudioDeviceService
{
    private static readonly IAudioDeviceProvider Provider = CreateProvider();

    private const string MicrophoneSourceKey = "MicrophoneSource";
    private const string MicrophoneSourceNameKey = "MicrophoneSourceName";
    private const string SpeakerSourceKey = "SpeakerSource";
    private const string SpeakerSourceNameKey = "SpeakerSourceName";

    public static IReadOnlyList<AudioDeviceOption> GetActiveDevices(AudioDeviceKind kind)
    {
        return Provider.GetActiveDevices(kind);
    }

    public static void EnsureConfiguredDeviceNames(JsonConfigStore store)
    {
        try
        {
            bool changed = false;
            // The non-short-circuiting |= still runs the speaker update when the microphone update
            // has already reported a change.
            changed |= EnsureConfiguredDeviceName(store, AudioDeviceKind.Microphone, MicrophoneSourceKey, MicrophoneSourceNameKey);
            changed |= EnsureConfiguredDeviceName(store, AudioDeviceKind.Speaker, SpeakerSourceKey, SpeakerSourceNameKey);
            if (changed)
            {
                store.Save();
            }
        }
        catch (Exception ex)
        {
            // Failures while matching or saving are logged and swallowed, so the caller carries on
            // with the existing settings.
            LogHelper.Log("AudioDeviceService: failed to save configured device names", ex);
        }
    }

    public static string ResolveActiveDeviceId(AudioDeviceKind kind, string configuredDeviceId, string configuredDeviceName = "")
    {
        return Provider.ResolveActiveDeviceId(kind, configuredDeviceId, configuredDeviceName);
    }

    public static bool IsActiveDeviceAvailable(AudioDeviceKind kind, string configuredDeviceId, string configuredDeviceName = "")
    {
        return Provider.IsActiveDeviceAvailable(kind, configuredDeviceId, configuredDeviceName);
    }

    public static AudioDeviceOption? FindOptionByIdOrName(IEnumerable<AudioDeviceOption> devices, string configuredDeviceId, string configuredDeviceName)
    {
        if (string.IsNullOrWhiteSpace(configuredDeviceId) && string.IsNullOrWhiteSpace(configuredDeviceName))
        {
            return null;
        }

        // Id matching trims the configured value and ignores case.
        string normalizedId = configuredDeviceId.Trim();
        AudioDeviceOption? byId = devices.FirstOrDefault(d => string.Equals(d.Id, normalizedId, StringComparison.OrdinalIgnoreCase));
        if (byId != null)
        {
            return byId;
        }

        // With no stored name, the id itself is tried as a display name, so "Headset" saved as the
        // id still matches a device displayed as "headset".
        string nameToMatch = string.IsNullOrWhiteSpace(configuredDeviceName) ? normalizedId : configuredDeviceName.Trim();
        return FindByName(devices, nameToMatch);
    }

    private static bool EnsureConfiguredDeviceName(JsonConfigStore store, AudioDeviceKind kind, string idKey, string nameKey)
    {
        string configuredDeviceId = store.GetString(idKey, string.Empty).Trim();
        string configuredDeviceName = store.GetString(nameKey, string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(configuredDeviceId) && string.IsNullOrWhiteSpace(configuredDeviceName))
        {
            return false;
        }

        IReadOnlyList<AudioDeviceOption> activeDevices = GetActiveDevices(kind);
        AudioDeviceOption? matched = FindOptionByIdOrName(activeDevices, configuredDeviceId, configuredDeviceName);
        // When no active device matches, the stored settings stay as they are.
        if (matched == null)
        {
            return false;
        }

        bool changed = false;
        // The ordinal comparison follows a case-insensitive match, so a stored id "abc" matched to
        // device "ABC" is rewritten to "ABC".
        if (!string.Equals(configuredDeviceId, matched.Id, StringComparison.Ordinal))
        {
            store.SetString(idKey, matched.Id);
            changed = true;
        }

        if (!string.Equals(configuredDeviceName, matched.DisplayName, StringComparison.Ordinal))
        {
            store.SetString(nameKey, matched.DisplayName);
            changed = true;
        }

        return changed;
    }

    private static IAudioDeviceProvider CreateProvider()
    {
        // Windows and Linux both use WindowsAudioDeviceProvider; platforms other than these and
        // macOS get UnsupportedAudioDeviceProvider.
        if (OperatingSystem.IsWindows() || OperatingSystem.IsLinux())
        {
            return new WindowsAudioDeviceProvider();
        }

        if (OperatingSystem.IsMacOS())
        {
            return new MacAudioDeviceProvider();
        }

        return new UnsupportedAudioDeviceProvider();
    }

    private static AudioDeviceOption? FindByName(IEnumerable<AudioDeviceOption> devices, string name)
    {
        // A blank name never matches, even against a device whose display name is empty.
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        return devices.FirstOrDefault(device =>
            string.Equals(device.DisplayName, name, StringComparison.OrdinalIgnoreCase));
    }
}
