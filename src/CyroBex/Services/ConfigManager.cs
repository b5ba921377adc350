using CyroBex.Models;
using CyroBex.Utils;
using System;
using System.Threading.Tasks;

namespace CyroBex.Services
{
	/// <summary>
	/// Статический менеджер конфига пользователя: кэширует серверный конфиг и уведомляет об изменениях.
	/// Устраняет прямую зависимость UI от сетевого/диалогового контекста.
	/// </summary>
	public static class ConfigManager
	{
		/// <summary>
		/// Guards only the _current reference; the service calls, the Changed event and the
		/// callback all run outside this lock.
		/// </summary>
		private static readonly object _lock = new();
		private static CyroBex.Models.UserConfig _current;
		private static readonly UserConfigService _service = new UserConfigService(new CyroBex.Services.WindowsTokenStorage());
		private static readonly ConfigNormalizerService _normalizer = new ConfigNormalizerService(_service);
		private static Func<Task> _onConfigLoaded;

		public static event Action<CyroBex.Models.UserConfig> Changed;

		/// <summary>
		/// Устанавливает callback, который будет вызван после загрузки/обновления конфига
		/// </summary>
		public static void SetOnConfigLoaded(Func<Task> onConfigLoaded)
		{
			_onConfigLoaded = onConfigLoaded;
		}
		/// <summary>
		/// Возвращает закэшированный конфиг (может быть null, если он ещё не загружен).
		/// </summary>
		public static CyroBex.Models.UserConfig Current
		{
			get
			{
				lock (_lock)
				{
					return _current;
				}
			}
		}

		/// <summary>
		/// Получить закэшированный конфиг без сетевого вызова. Если пуст — создать и закэшировать дефолт.
		/// </summary>
		public static CyroBex.Models.UserConfig GetCached()
		{
			lock (_lock)
			{
				if (_current == null)
				{
					_current = new CyroBex.Models.UserConfig
					{
						MessageHistorySize = 5,
						FirstRun = true
					};
				}
				return _current;
			}
		}

		/// <summary>
		/// Инициализирует конфиг из сервиса, кэширует и уведомляет.
		/// Выполняется нормализация конфига: проверка заполненности полей и сохранение дефолтов при необходимости.
		/// </summary>
		public static async Task<CyroBex.Models.UserConfig> InitializeAsync()
		{
			// ConfigureAwait(false) means Changed and the callback below may fire on a thread-pool
			// thread, so UI subscribers must marshal themselves.
			var cfg = await _service.GetConfigAsync().ConfigureAwait(false);
			// Normalization may save to the server and return the server's copy, so cfg after this
			// line can differ from the fetched one.
			cfg = await _normalizer.NormalizeAsync(cfg).ConfigureAwait(false);
			lock (_lock)
			{
				_current = cfg;
			}
			// Raised after the cache is set, so handlers that read Current or GetCached see the
			// new config.
			Changed?.Invoke(cfg);
			Logger.Info($"ConfigManager: UserConfig инициализирован (JSON): {cfg.ToCompactJson()}");
			
			// Вызываем callback после загрузки конфига (если установлен)
			if (_onConfigLoaded != null)
			{
				// Awaited, so InitializeAsync does not complete until the callback finishes, and
				// an exception from it propagates to the caller.
				await _onConfigLoaded().ConfigureAwait(false);
			}
			
			return cfg;
		}

		/// <summary>
		/// Обновляет кэш из сервиса, если нужно свежее состояние, и уведомляет подписчиков.
		/// Выполняется нормализация конфига: проверка заполненности полей и сохранение дефолтов при необходимости.
		/// </summary>
		public static async Task<CyroBex.Models.UserConfig> RefreshAsync()
		{
			var cfg = await _service.GetConfigAsync().ConfigureAwait(false);
			cfg = await _normalizer.NormalizeAsync(cfg).ConfigureAwait(false);
			lock (_lock)
			{
				_current = cfg;
			}
			Changed?.Invoke(cfg);
			Logger.Info($"ConfigManager: UserConfig обновлен (JSON): {cfg.ToCompactJson()}");
			
			// Вызываем callback после обновления конфига (если установлен)
			if (_onConfigLoaded != null)
			{
				await _onConfigLoaded().ConfigureAwait(false);
			}
			
			return cfg;
		}

		/// <summary>
		/// Обновляет конфиг на сервере без уведомления подписчиков.
		/// </summary>
		public static async Task<CyroBex.Models.UserConfig> UpdateConfigAsync(CyroBex.Models.UserConfig config)
		{
			// The one-argument overload never raises Changed; HotkeysConfig.SaveAsync uses it, so
			// HotkeyManager is not told about saved hotkeys through this path.
			return await UpdateConfigAsync(config, notifyLocal: false);
		}

		/// <summary>
		/// Обновляет конфиг на сервере и при необходимости уведомляет подписчиков.
		/// </summary>
		/// <param name="config">Новая конфигурация</param>
		/// <param name="notifyLocal">
		/// Если true — уведомлять всех подписчиков.
		/// Если false — подписчики не уведомляются.
		/// </param>
		public static async Task<CyroBex.Models.UserConfig> UpdateConfigAsync(CyroBex.Models.UserConfig config, bool notifyLocal)
		{
			try
			{
				Logger.Info($"ConfigManager: Сохранение конфигурации (JSON): {config.ToCompactJson()}");
				var updated = await _service.UpdateConfigAsync(config);
				lock (_lock)
				{
					// The cache takes the server's returned object, not the passed-in one, so
					// fields the server alters win.
					_current = updated;
				}

				// Уведомляем подписчиков только если явно просили (для локального вызова пропускаем)
				if (notifyLocal)
				{
					Changed?.Invoke(updated);
				}
				Logger.Info($"ConfigManager: Конфигурация сохранена (JSON): {updated.ToCompactJson()}");
				return updated;
			}
			catch (Exception ex)
			{
				Logger.Error("ConfigManager: Ошибка сохранения конфигурации", ex);
				throw;
			}
		}
	}
}
