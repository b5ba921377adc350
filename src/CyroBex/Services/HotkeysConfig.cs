/*
 * Merges the user's stored hotkeys with the built-in defaults and writes them back through
 * ConfigManager. Load starts from the four defaults keyed by id and overlays each stored action on
 * top. The result therefore contains every default plus any extra stored ids.
 */
using CyroBex.Models;
using CyroBex.Utils;
using Avalonia.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;

namespace CyroBex.Services
{
	/// <summary>
	/// Сервис по загрузке/сохранению горячих клавиш в конфигурации пользователя
	/// </summary>
	public static class HotkeysConfig
	{
		/// <summary>
		/// Загружает список горячих клавиш из закэшированного конфига, дополняя его дефолтами
		/// </summary>
		public static IList<HotkeyAction> Load()
		{
			var cached = ConfigManager.GetCached();
			// GetCached creates a default config when none is cached. A null Hotkeys list counts
			// as having no stored actions.
			var list = cached?.Hotkeys ?? new List<HotkeyAction>();

			var defaultsById = DefaultActions().ToDictionary(a => a.Id, a => a);
			foreach (var a in list)
			{
				// A stored action with a blank category inherits the default's category, changed
				// in place. Its other fields stay as stored, including a null gesture.
				if (defaultsById.TryGetValue(a.Id, out var def))
				{
					if (string.IsNullOrWhiteSpace(a.Category))
						a.Category = def.Category;
				}
				// For example, a stored TakeScreenshot with Ctrl+S replaces the Alt+S default. If
				// an id appears twice in the stored list, the last one wins.
				defaultsById[a.Id] = a;
			}
			return defaultsById.Values.ToList();
		}

		/// <summary>
		/// Сохраняет определения горячих клавиш в конфиг пользователя
		/// </summary>
		public static async Task SaveAsync(IEnumerable<HotkeyAction> actions)
		{
			try
			{
				var cfg = ConfigManager.Current ?? ConfigManager.GetCached();
				// This changes the cached object in place. The one-argument UpdateConfigAsync call
				// does not raise Changed.
				cfg.Hotkeys = actions.ToList();
				await ConfigManager.UpdateConfigAsync(cfg);
			}
			catch (Exception ex)
			{
				Logger.Error("Ошибка сохранения горячих клавиш", ex);
				throw;
			}
		}

		/// <summary>
		/// Fresh instances are built on each call, so Load's edits to the dictionary never change
		/// the defaults.
		/// </summary>
		private static List<HotkeyAction> DefaultActions()
		{
			return new List<HotkeyAction>
			{
				new HotkeyAction { Id = "ToggleRecording", DisplayName = "Старт/стоп записи", Gesture = new KeyGesture(Key.E, KeyModifiers.Alt), Category = "Управление записью" },
				new HotkeyAction { Id = "TakeScreenshot", DisplayName = "Снимок", Gesture = new KeyGesture(Key.S, KeyModifiers.Alt), Category = "Управление снимками" },
				new HotkeyAction { Id = "GetAnswer", DisplayName = "Получить ответ", Gesture = new KeyGesture(Key.D, KeyModifiers.Alt), Category = "Управление программой" },
				new HotkeyAction { Id = "ToggleAudioSource", DisplayName = "Сменить источник звука", Gesture = new KeyGesture(Key.A, KeyModifiers.Alt), Category = "Управление записью" }
			};
		}
	}
}
