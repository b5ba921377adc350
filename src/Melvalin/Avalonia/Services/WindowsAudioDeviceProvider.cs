using Melvalin.Avalonia.Models;
using NAudio.CoreAudioApi;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Active WASAPI endpoints: capture devices for the microphone, render devices for the speakers.
/// </summary>
internal sealed class WindowsAudioDeviceProvider : IAudioDeviceProvider
{
    /// <summary>
    /// Any enumeration failure is logged and gives an empty list, so callers see no devices rather
    /// than an exception.
    /// </summary>
    public IReadOnlyList<AudioDeviceOption> GetActiveDevices(AudioDeviceKind kind)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // ToList runs inside the using, before the enumerator is disposed.
            return enumerator.EnumerateAudioEndPoints(ToDataFlow(kind), DeviceState.Active)
                .Select(device => new AudioDeviceOption { Id = device.ID, DisplayName = device.FriendlyName })
                .ToList();
        }
        catch (Exception ex)
        {
            LogHelper.Log($"Не удалось получить список аудиоустройств ({kind}): {ex.Message}", ex);
            return [];
        }
    }

    /// <summary>
    /// The id of the active device matching the configured id or name; an empty string when none does.
    /// </summary>
    public string ResolveActiveDeviceId(AudioDeviceKind kind, string configuredDeviceId, string configuredDeviceName)
    {
        // An empty string also covers an enumeration failure, since GetActiveDevices then returns
        // no devices.
        return AudioDeviceService.FindOptionByIdOrName(GetActiveDevices(kind), configuredDeviceId ?? string.Empty, configuredDeviceName)?.Id
               ?? string.Empty;
    }

    public bool IsActiveDeviceAvailable(AudioDeviceKind kind, string configuredDeviceId, string configuredDeviceName)
    {
        return !string.IsNullOrEmpty(ResolveActiveDeviceId(kind, configuredDeviceId, configuredDeviceName));
    }

    /// <summary>
    /// Unlike GetActiveDevices, enumeration exceptions reach the caller. The caller's enumerator is
    /// used and is not disposed here.
    /// </summary>
    public MMDevice? FindActiveDevice(MMDeviceEnumerator enumerator, AudioDeviceKind kind, string? configuredDeviceId, string? configuredDeviceName)
    {
        var devices = enumerator.EnumerateAudioEndPoints(ToDataFlow(kind), DeviceState.Active).ToList();
        var options = devices.Select(device => new AudioDeviceOption { Id = device.ID, DisplayName = device.FriendlyName });
        var match = AudioDeviceService.FindOptionByIdOrName(options, configuredDeviceId ?? string.Empty, configuredDeviceName ?? string.Empty);
        // The match was built from these same devices, so First finds it. If two share an ID, the
        // earlier one is returned.
        return match == null ? null : devices.First(device => device.ID == match.Id);
    }

    /// <summary>
    /// Every kind other than Speaker maps to capture.
    /// </summary>
    private static DataFlow ToDataFlow(AudioDeviceKind kind) => kind == AudioDeviceKind.Speaker ? DataFlow.Render : DataFlow.Capture;
}
