/*
 * Fills gaps in a user config and saves the result to the server. A null config is replaced by a
 * new one. Blank source type and theme get fixed defaults. Blank speaker and microphone names take
 * whatever defaults AudioDeviceService reports. A missing or non-positive history size becomes 5.
 * Any change sets one flag, and that flag triggers a single save through UserConfigService. The
 * caller gets the server's returned copy, or the locally filled config if the save throws.
 */
using CyroBex.Models;
using CyroBex.Utils;
using System;
using System.Threading.Tasks;

namespace CyroBex.Services
{
    /// <summary>
    /// Сервис для проверки консистентности конфига пользователя и автоматического создания недостающих полей
    /// </summary>
    public class ConfigNormalizerService
    {
        /// <summary>
        /// ConfigManager passes in its own UserConfigService, so the normalizer saves through the
        /// same instance that loaded the config.
        /// </summary>
        private readonly UserConfigService _configService;
        private readonly AudioDeviceService _audioDeviceService;

        public ConfigNormalizerService(UserConfigService configService)
        {
            _configService = configService;
            // The device service is created here rather than passed in, so each normalizer holds
            // its own.
            _audioDeviceService = new AudioDeviceService();
        }

        /// <summary>
        /// Нормализует конфиг: проверяет заполненность всех полей и сохраняет дефолтные значения при необходимости
        /// </summary>
        /// <param name="config">Конфиг пользователя для нормализации</param>
        /// <returns>Нормализованный конфиг</returns>
        public async Task<UserConfig> NormalizeAsync(UserConfig config)
        {
            if (config == null)
            {
                Logger.Warning("ConfigNormalizerService: получен null конфиг, создаём новый с дефолтами");
                config = new UserConfig();
            }

            // Set by any default that is filled in. It is the only thing that decides whether a
            // server round trip happens.
            bool needsSave = false;

            // Проверяем заполненность AudioSourceType
            if (string.IsNullOrWhiteSpace(config.AudioSourceType))
            {
                config.AudioSourceType = "SPEAKER";
                needsSave = true;
                Logger.Info("ConfigNormalizerService: установлен дефолтный источник звука: SPEAKER");
            }

            // Проверяем SpeakerDeviceName
            if (string.IsNullOrWhiteSpace(config.SpeakerDeviceName))
            {
                // If no default device can be found, the name stays blank and needsSave is not
                // set. The next normalization tries the lookup again.
                var defaultSpeaker = _audioDeviceService.GetDefaultSpeakerName();
                if (!string.IsNullOrWhiteSpace(defaultSpeaker))
                {
                    config.SpeakerDeviceName = defaultSpeaker;
                    needsSave = true;
                    Logger.Info($"ConfigNormalizerService: установлено устройство вывода по умолчанию: {config.SpeakerDeviceName}");
                }
                else
                {
                    Logger.Warning("ConfigNormalizerService: не удалось получить устройство вывода по умолчанию");
                }
            }

            // Проверяем MicrophoneDeviceName
            if (string.IsNullOrWhiteSpace(config.MicrophoneDeviceName))
            {
                var defaultMicrophone = _audioDeviceService.GetDefaultMicrophoneName();
                if (!string.IsNullOrWhiteSpace(defaultMicrophone))
                {
                    config.MicrophoneDeviceName = defaultMicrophone;
                    needsSave = true;
                    Logger.Info($"ConfigNormalizerService: установлено устройство захвата по умолчанию: {config.MicrophoneDeviceName}");
                }
                else
                {
                    Logger.Warning("ConfigNormalizerService: не удалось получить устройство захвата по умолчанию");
                }
            }

            // Проверяем Theme
            if (string.IsNullOrWhiteSpace(config.Theme))
            {
                config.Theme = "light";
                needsSave = true;
                Logger.Info("ConfigNormalizerService: установлена дефолтная тема: light");
            }

            // Проверяем MessageHistorySize
            if (!config.MessageHistorySize.HasValue || config.MessageHistorySize.Value <= 0)
            {
                // A null value and any value of 0 or less, for example -3, all become 5. A value
                // of 1 is kept.
                config.MessageHistorySize = 5;
                needsSave = true;
                Logger.Info("ConfigNormalizerService: установлен дефолтный размер истории сообщений: 5");
            }

            // Если были изменения, сохраняем конфиг на сервер
            if (needsSave)
            {
                // Save failures are logged and swallowed here, so loading can continue with the
                // filled-in config even when the server rejects it.
                try
                {
                    Logger.Info("ConfigNormalizerService: обнаружены изменения в конфиге, сохраняем на сервер");
                    Logger.Debug($"ConfigNormalizerService: отправляем на сервер (JSON): {config.ToCompactJson()}");
                    // The server's copy is returned instead of the local one, so any fields the
                    // server changes or adds reach the cache.
                    var saved = await _configService.UpdateConfigAsync(config).ConfigureAwait(false);
                    Logger.Debug($"ConfigNormalizerService: получен с сервера после сохранения (JSON): {saved.ToCompactJson()}");
                    Logger.Info("ConfigNormalizerService: нормализованный конфиг успешно сохранён на сервер");
                    return saved;
                }
                catch (Exception ex)
                {
                    Logger.Error("ConfigNormalizerService: ошибка сохранения нормализованного конфига на сервер", ex);
                    // Возвращаем конфиг даже если сохранение не удалось
                    return config;
                }
            }
            else
            {
                // With nothing to fill, the same object is returned and no network call is made.
                Logger.Debug("ConfigNormalizerService: конфиг не требует нормализации, все поля в порядке");
                return config;
            }
        }
    }
}
