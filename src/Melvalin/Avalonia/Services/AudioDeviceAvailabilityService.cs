/*
 * Checks whether the audio devices needed by the configured source type are available and returns
 * user-facing messages for those that are not; an empty list means each required device was found.
 * Microphones are checked for microphone-only and combined sources, speakers only on Windows for
 * speaker-only and combined sources. An exception is logged and its message is added to the list
 * after any messages already collected.
 */
using Melvalin.Avalonia.Audio;
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

internal static class AudioDeviceAvailabilityService
{
    public static IReadOnlyList<string> GetUnavailableDeviceMessages(RuntimeConfiguration config)
    {
        List<string> messages = new();
        try
        {
            if (config.AudioSourceType is AudioSourceType.MICROPHONE or AudioSourceType.SPEAKER_AND_MICROPHONE)
            {
                AddUnavailableDeviceMessage(messages, AudioDeviceKind.Microphone, config.MicrophoneSource, config.MicrophoneSourceName, "микрофона");
            }

            if (OperatingSystem.IsWindows() && config.AudioSourceType is AudioSourceType.SPEAKER or AudioSourceType.SPEAKER_AND_MICROPHONE)
            {
                AddUnavailableDeviceMessage(messages, AudioDeviceKind.Speaker, config.SpeakerSource, config.SpeakerSourceName, "динамиков");
            }
        }
        catch (Exception ex)
        {
            LogHelper.Log("[AudioDeviceAvailability] Device availability check failed: " + ex.Message, ex);
            messages.Add(ex.Message);
        }

        return messages;
    }

    private static void AddUnavailableDeviceMessage(ICollection<string> messages, AudioDeviceKind kind, string configuredDeviceId, string configuredDeviceName, string deviceType)
    {
        if (AudioDeviceService.IsActiveDeviceAvailable(kind, configuredDeviceId, configuredDeviceName))
        {
            return;
        }

        // Blank id and blank name mean nothing was chosen, which gets different wording from a
        // chosen device that is not active; either text then passes through
        // AppendBluetoothRecommendation.
        bool selectionEmpty = IsDeviceSelectionEmpty(configuredDeviceId, configuredDeviceName);
        string message = selectionEmpty
            ? "Не выбрано аудиоустройство для " + deviceType + "."
            : "Настроенное аудиоустройство для " + deviceType + " недоступно.";
        messages.Add(AudioDeviceUnavailableException.AppendBluetoothRecommendation(message));
    }

    private static bool IsDeviceSelectionEmpty(string configuredDeviceId, string configuredDeviceName)
    {
        return string.IsNullOrWhiteSpace(configuredDeviceId)
               && string.IsNullOrWhiteSpace(configuredDeviceName);
    }
}
