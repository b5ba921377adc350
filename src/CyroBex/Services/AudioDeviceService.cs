/*
 * Looks up the current default playback and recording device names for the Multimedia role. Each
 * method creates and disposes its own MMDeviceEnumerator per call, so the result reflects the
 * system state at that moment. Absence or any exception is logged and reported as null; neither
 * method throws.
 */
using NAudio.CoreAudioApi;
using System;
using CyroBex.Utils;

namespace CyroBex.Services
{
    public class AudioDeviceService
    {
        /// <summary>
        /// Получает имя устройства вывода по умолчанию.
        /// </summary>
        public string? GetDefaultSpeakerName()
        {
            try
            {
                using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
                var defaultDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                var friendlyName = defaultDevice?.FriendlyName;

                // AudioDeviceInitializer returns an empty string in this case, but here null,
                // empty and whitespace names are all returned as null.
                if (string.IsNullOrWhiteSpace(friendlyName))
                {
                    Logger.Warning("AudioDeviceService: устройство вывода по умолчанию не найдено");
                    return null;
                }

                Logger.Debug($"AudioDeviceService: получено устройство вывода по умолчанию: {friendlyName}");
                return friendlyName;
            }
            catch (Exception ex)
            {
                // Enumerator exceptions are logged and turned into null, so a null check is all a
                // caller needs.
                Logger.Error("AudioDeviceService: ошибка получения устройства вывода по умолчанию", ex);
                return null;
            }
        }

        /// <summary>
        /// Получает имя устройства захвата по умолчанию (микрофон).
        /// </summary>
        public string? GetDefaultMicrophoneName()
        {
            try
            {
                using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
                var defaultDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
                var friendlyName = defaultDevice?.FriendlyName;

                if (string.IsNullOrWhiteSpace(friendlyName))
                {
                    Logger.Warning("AudioDeviceService: устройство захвата по умолчанию не найдено");
                    return null;
                }

                Logger.Debug($"AudioDeviceService: получено устройство захвата по умолчанию: {friendlyName}");
                return friendlyName;
            }
            catch (Exception ex)
            {
                Logger.Error("AudioDeviceService: ошибка получения устройства захвата по умолчанию", ex);
                return null;
            }
        }
    }
}
