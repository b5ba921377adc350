/*
 * Fills the speaker and microphone names in an AppConfiguration so that later code sees a concrete
 * device name. InitializeDefaultDevices creates one MMDeviceEnumerator, passes it to the render
 * and capture resolvers, and disposes it when done. Both resolvers go through ResolveDeviceName.
 * It keeps a configured name only if an active endpoint has exactly that friendly name; otherwise
 * it falls back to the system default for the Multimedia role. Failures do not escape: each level
 * logs and yields an empty string, so an empty name after the call means nothing could be
 * resolved.
 */
using NAudio.CoreAudioApi;
using CyroBex.Models;
using CyroBex.Utils;
using System;
using System.Linq;

namespace CyroBex.Services
{
    public class AudioDeviceInitializer
    {
        /// <summary>
        /// Инициализирует AppConfiguration реальным именем устройства по умолчанию при пустом значении.
        /// </summary>
        public static void InitializeDefaultDevices(AppConfiguration config)
        {
            // A null config is logged and skipped rather than thrown, so the method returns
            // without touching any device API.
            if (config == null)
            {
                Logger.Warning("AppConfiguration равен null, пропускаем инициализацию аудиоустройств");
                return;
            }

            // The resolvers below catch their own errors, so this mainly covers a failure to
            // create the enumerator. The config fields then keep whatever was already assigned.
            try
            {
                Logger.Debug("Инициализация аудиоустройств");
                using var enumerator = new MMDeviceEnumerator();

                // Инициализируем динамик
                config.SpeakerSource = ResolveSpeakerName(config.SpeakerSource, enumerator);
                Logger.Info($"Устройство вывода инициализировано: {config.SpeakerSource}");

                // Инициализируем микрофон
                config.MicrophoneSource = ResolveMicrophoneName(config.MicrophoneSource, enumerator);
                Logger.Info($"Устройство захвата инициализировано: {config.MicrophoneSource}");
            }
            catch (Exception ex)
            {
                Logger.Error("Не удалось инициализировать аудиоустройства", ex);
            }
        }

        /// <summary>
        /// Разрешает имя динамика - возвращает настроенное имя или устройство по умолчанию.
        /// </summary>
        private static string ResolveSpeakerName(string? configuredName, MMDeviceEnumerator enumerator)
        {
            return ResolveDeviceName(DataFlow.Render, configuredName, enumerator);
        }

        /// <summary>
        /// Разрешает имя микрофона - возвращает настроенное имя или устройство по умолчанию.
        /// </summary>
        private static string ResolveMicrophoneName(string? configuredName, MMDeviceEnumerator enumerator)
        {
            return ResolveDeviceName(DataFlow.Capture, configuredName, enumerator);
        }

        /// <summary>
        /// Разрешает имя устройства - возвращает настроенное имя или устройство по умолчанию.
        /// </summary>
        private static string ResolveDeviceName(DataFlow dataFlow, string? configuredName, MMDeviceEnumerator enumerator)
        {
            try
            {
                // Whitespace-only names are not empty here. A name like "  " goes on to the
                // lookup, matches nothing and ends at the default anyway.
                if (string.IsNullOrEmpty(configuredName))
                {
                    Logger.Debug($"Имя устройства не настроено для {dataFlow}, используем по умолчанию");
                    return GetDefaultDeviceName(dataFlow, enumerator);
                }

                // Проверяем, что устройство с настроенным именем существует
                var device = enumerator.EnumerateAudioEndPoints(dataFlow, DeviceState.Active)
                    .FirstOrDefault(d => d.FriendlyName == configuredName);

                if (device != null)
                {
                    Logger.Debug($"Найдено настроенное устройство для {dataFlow}: {configuredName}");
                    return device.FriendlyName;
                }

                Logger.Warning($"Настроенное устройство '{configuredName}' не найдено для {dataFlow}, используем по умолчанию");
                return GetDefaultDeviceName(dataFlow, enumerator);
            }
            catch (Exception ex)
            {
                Logger.Error($"Ошибка при разрешении имени устройства для {dataFlow}", ex);
                // A failure during enumeration yields an empty name instead of falling back to the
                // default device.
                return string.Empty;
            }
        }

        /// <summary>
        /// Получает имя устройства по умолчанию для указанного потока данных.
        /// </summary>
        private static string GetDefaultDeviceName(DataFlow dataFlow, MMDeviceEnumerator enumerator)
        {
            try
            {
                // Role.Multimedia selects the default media endpoint for this flow. A missing
                // endpoint and an exception both end as an empty string.
                var defaultDevice = enumerator.GetDefaultAudioEndpoint(dataFlow, Role.Multimedia);
                var deviceName = defaultDevice?.FriendlyName ?? string.Empty;

                if (string.IsNullOrEmpty(deviceName))
                {
                    Logger.Warning($"Устройство по умолчанию не найдено для {dataFlow}");
                }

                return deviceName;
            }
            catch (Exception ex)
            {
                Logger.Error($"Ошибка при получении устройства по умолчанию для {dataFlow}", ex);
                return string.Empty;
            }
        }
    }
}
