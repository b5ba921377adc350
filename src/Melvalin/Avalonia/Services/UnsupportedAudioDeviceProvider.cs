/*
 * Fallback audio device provider that lists no devices and reports none as available, yet still
 * returns the configured device as the resolved id.
 */
using System.Collections.Generic;
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

internal sealed class UnsupportedAudioDeviceProvider : IAudioDeviceProvider
{
    public IReadOnlyList<AudioDeviceOption> GetActiveDevices(AudioDeviceKind kind)
    {
        return [];
    }

    public string ResolveActiveDeviceId(AudioDeviceKind kind, string? configuredDeviceId, string? configuredDeviceName)
    {
        // The trimmed id wins; a blank id falls back to the trimmed name, and both missing give an
        // empty string.
        if (!string.IsNullOrWhiteSpace(configuredDeviceId))
        {
            return configuredDeviceId.Trim();
        }

        return (configuredDeviceName ?? string.Empty).Trim();
    }

    public bool IsActiveDeviceAvailable(AudioDeviceKind kind, string? configuredDeviceId,
        string? configuredDeviceName)
    {
        return false;
    }
}
