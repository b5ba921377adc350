using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using CyroBex.Services;
using CyroBex.Utils;
using Avalonia.Styling;
using Avalonia.Threading;
using System.Linq;
using System;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Net.Sockets;
using Avalonia.Media;
using CyroBex.Models;

namespace CyroBex;

public partial class App : Application
{
	/// <summary>
	/// Set from the restored token or by the login callback; nothing in this file reads it
	/// afterwards.
	/// </summary>
	private string? _userId;

	public override void Initialize()
	{
		Logger.Info("Начата инициализация приложения");
		AvaloniaXamlLoader.Load(this);
	}

	/// <summary>
	/// Startup has two paths: a valid stored token opens the main window directly, otherwise the
	/// login window opens first. The theme is applied before either window is created.
	/// </summary>
	public override void OnFrameworkInitializationCompleted()
	{
		Logger.Info("Инициализация фреймворка завершена");

		// Применяем тему из конфига перед созданием главного окна
		ApplyThemeFromConfig();

		if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
		{
			// Устанавливаем режим завершения приложения при закрытии главного окна
			desktop.ShutdownMode = Avalonia.Controls.ShutdownMode.OnMainWindowClose;
			Logger.Debug("Режим завершения установлен в OnMainWindowClose");
			// Avoid duplicate validations from both Avalonia and the CommunityToolkit.
			// More info: https://docs.avaloniaui.net/docs/guides/development-guides/data-validation#manage-validationplugins
			DisableAvaloniaDataAnnotationValidation();

			// Проверяем сохраненный токен аутентификации
			Logger.Debug("Проверка сохраненного токена аутентификации");
			// macOS has its own token storage; every other OS uses the Windows one.
			var authService = new AuthService(
				RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
					? new WindowsTokenStorage()
					: RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
						? new MacOSTokenStorage()
						: new WindowsTokenStorage());

			var storedToken = authService.GetStoredToken();
			bool shouldShowLogin = true;

			if (storedToken != null && authService.IsTokenValid(storedToken))
			{
				shouldShowLogin = false;
				Logger.Info($"Найден валидный токен, userId: {storedToken.UserId}");
				_userId = storedToken.UserId;
				// Инициализация конфигурации при старте приложения (до показа главного окна)
				try
				{
					Logger.Info("Инициализация конфигурации пользователя при старте приложения (валидный токен)");
					// This blocks the UI thread until the user's config has loaded, so the main
					// window below can read the saved size and position and opens in the stored theme.
					ConfigManager.InitializeAsync().GetAwaiter().GetResult();
					ApplyThemeFromConfig();
					// ✅ ОТЛОЖЕННАЯ ПРОВЕРКА ОБНОВЛЕНИЙ: запускаем после создания главного окна
					// НЕ блокируем Avalonia инициализацию - выполняем в фоновом потоке
					_ = Task.Run(async () =>
					{
						// The check runs on the thread pool and starts before the main window is
						// assigned. If MainWindow is still null when the dialog opens, the dialog
						// is shown unowned rather than modal.
						await Task.Delay(500); // Небольшая задержка для стабильности окна
						try
						{
							await CheckForUpdatesAsync(desktop);
						}
						catch (Exception ex)
						{
							Logger.Error("Ошибка при фоновой проверке обновлений", ex);
						}
					});
				}
				catch (UnauthorizedAccessException ex)
				{
					// Control falls through to the login branch with _userId already set.
					Logger.Warning("Конфигурация недоступна из-за проблем авторизации, переходим к окну логина", ex);
					shouldShowLogin = true;
				}
				catch (Exception ex)
				{
					Logger.Error("Ошибка инициализации конфигурации при старте приложения", ex);
					var errorMessage = GetErrorMessage(ex);
					ShowFatalConfigErrorAndExit(errorMessage);
					// This return also skips the ConfigManager.Changed subscription and the base
					// call.
					return;
				}
			}

			// storedToken is non-null here, because shouldShowLogin is only false after the token
			// check passed.
			if (!shouldShowLogin)
			{
				// Показываем главное окно
				var mainWindow = new Views.MainWindow
				{
					DataContext = new ViewModels.MainWindowViewModel(storedToken!.UserId)
				};

				// Загружаем сохраненный размер окна
				var config = Services.ConfigManager.Current;
				// Size is restored per dimension. Position is restored only when both X and Y are
				// saved; otherwise the default startup location is kept.
				if (config != null)
				{
					if (config.WindowWidth.HasValue)
						mainWindow.Width = config.WindowWidth.Value;
					if (config.WindowHeight.HasValue)
						mainWindow.Height = config.WindowHeight.Value;
					// Устанавливаем позицию только если есть сохранённые значения
					if (config.WindowX.HasValue && config.WindowY.HasValue)
					{
						mainWindow.WindowStartupLocation = WindowStartupLocation.Manual;
						mainWindow.Position = new PixelPoint(config.WindowX.Value, config.WindowY.Value);
					}
					// A missing PreventFocus counts as true, so the window opens without taking
					// focus, the same as when there is no config at all.
					var preventFocus = config.PreventFocus ?? true;
					mainWindow.ShowActivated = !preventFocus;
				}
				else
				{
					// Если конфиг недоступен, используем значения по умолчанию
					mainWindow.ShowActivated = false; // По умолчанию = true => ShowActivated = false
				}

				// No Show() call is needed here, because the lifetime has not started yet and
				// shows MainWindow itself.
				desktop.MainWindow = mainWindow;
				
				// После установки главного окна переключаем режим завершения на OnMainWindowClose
				desktop.ShutdownMode = Avalonia.Controls.ShutdownMode.OnMainWindowClose;
			}
			else
			{
				Logger.Info("Валидный токен не найден или конфигурация недоступна, показываем окно входа");

				// Показываем окно входа
				var loginWindow = new Views.LoginWindow();
				var loginViewModel = new ViewModels.LoginWindowViewModel(authService, async (userId) =>
				{
					Logger.Info($"Callback onLoginSuccess: userId={userId}");
					_userId = userId;

					// КРИТИЧНО: Инициализируем конфигурацию ПЕРЕД созданием главного окна
					// Это гарантирует, что конфиг будет загружен из сервера, а не undefined
					Logger.Info("Инициализация конфигурации пользователя после успешного логина");
					try
					{
						await ConfigManager.InitializeAsync();
						// ✅ ОТЛОЖЕННАЯ ПРОВЕРКА ОБНОВЛЕНИЙ: запускаем ПОСЛЕ появления окна
						// НЕ блокируем Avalonia инициализацию - выполняем в фоновом потоке
						_ = Task.Run(async () =>
						{
							await Task.Delay(500); // Небольшая задержка для стабильности окна
							try
							{
								await CheckForUpdatesAsync(desktop);
							}
							catch (Exception ex)
							{
								Logger.Error("Ошибка при фоновой проверке обновлений", ex);
							}
						});
					}
					catch (Exception ex)
					{
						Logger.Error("Ошибка инициализации конфигурации после логина", ex);
						var errorMessage = GetErrorMessage(ex);
						ShowFatalConfigErrorAndExit(errorMessage);
						return;
					}

					// The callback may resume off the UI thread after the await, so the window
					// work is marshalled to it.
					await Dispatcher.UIThread.InvokeAsync(() =>
					{
						var mainWindow = new Views.MainWindow
						{
							DataContext = new ViewModels.MainWindowViewModel(userId)
						};

						// Загружаем сохраненный размер окна
						var config = Services.ConfigManager.Current;
						if (config != null)
						{
							if (config.WindowWidth.HasValue)
								mainWindow.Width = config.WindowWidth.Value;
							if (config.WindowHeight.HasValue)
								mainWindow.Height = config.WindowHeight.Value;
							// Устанавливаем позицию только если есть сохранённые значения
							if (config.WindowX.HasValue && config.WindowY.HasValue)
							{
								mainWindow.WindowStartupLocation = WindowStartupLocation.Manual;
								mainWindow.Position = new PixelPoint(config.WindowX.Value, config.WindowY.Value);
							}
							var preventFocus = config.PreventFocus ?? true;
							mainWindow.ShowActivated = !preventFocus;
						}
						else
						{
							// Если конфиг недоступен, используем значения по умолчанию
							mainWindow.ShowActivated = false; // По умолчанию = true => ShowActivated = false
						}

						// Order matters: the main window is shown before the shutdown mode changes
						// and before the login window closes. Under OnLastWindowClose, closing the
						// login window first would leave no windows and end the app.
						desktop.MainWindow = mainWindow;
						mainWindow.Show();
						
						// После установки главного окна переключаем режим завершения на OnMainWindowClose
						desktop.ShutdownMode = Avalonia.Controls.ShutdownMode.OnMainWindowClose;
						loginWindow.Close();
					});
				});

				loginViewModel.SetWindow(loginWindow);
				loginWindow.DataContext = loginViewModel;

				// КРИТИЧНО: Устанавливаем режим завершения ПЕРЕД показом окна входа
				// чтобы избежать предупреждения при попытке установить MainWindow
				desktop.ShutdownMode = Avalonia.Controls.ShutdownMode.OnLastWindowClose;
				// While the login window is MainWindow, a fatal config error dialog opens modally
				// over it.
				desktop.MainWindow = loginWindow;

				loginWindow.Show();
			}

		}



		// Подписываемся на изменения конфига для применения темы
		ConfigManager.Changed += (config) =>
		{
			// The theme is re-applied on every config change. The handler is never removed.
			ApplyThemeFromConfig();
		};

		base.OnFrameworkInitializationCompleted();
	}

	private void DisableAvaloniaDataAnnotationValidation()
	{
		// Get an array of plugins to remove
		var dataValidationPluginsToRemove =
			BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray();

		// remove each entry found
		foreach (var plugin in dataValidationPluginsToRemove)
		{
			// The plugins are copied with ToArray first, because removing from DataValidators
			// while enumerating it would throw.
			BindingPlugins.DataValidators.Remove(plugin);
		}
	}


	/// <summary>
	/// Theme names are case-insensitive. A missing config or theme means "light", "default" keeps
	/// the variant currently in effect, and any unknown value falls back to Light, as does any
	/// exception.
	/// </summary>
	private void ApplyThemeFromConfig()
	{
		try
		{
			var config = ConfigManager.GetCached();
			var theme = config?.Theme?.ToLowerInvariant() ?? "light";

			// Если тема "default", определяем тему на основе текущей темы приложения
			if (theme == "default")
			{
				theme = ActualThemeVariant == ThemeVariant.Dark ? "dark" : "light";
			}

			ThemeVariant themeVariant;
			switch (theme)
			{
				case "dark":
					themeVariant = ThemeVariant.Dark;
					break;
				case "light":
					themeVariant = ThemeVariant.Light;
					break;
				default:
					themeVariant = ThemeVariant.Light;
					break;
			}

			// Обязательно применяем тему в UI потоке
			UiSafe.Do(() =>
			{
				RequestedThemeVariant = themeVariant;
				Logger.Info($"Тема приложения установлена: {theme} (ThemeVariant: {themeVariant})");
			});
		}
		catch (Exception ex)
		{
			Logger.Error("Ошибка применения темы из конфига", ex);
			// В случае ошибки устанавливаем светлую тему по умолчанию
			UiSafe.Do(() =>
			{
				RequestedThemeVariant = ThemeVariant.Light;
			});
		}
	}

	private async Task CheckForUpdatesAsync(IClassicDesktopStyleApplicationLifetime desktop)
	{
		try
		{
			var updateService = new Services.UpdateService();
			var currentVersion = Const.VERSION;
			var lastIgnoredVersion = Services.ConfigManager.GetCached()?.LastIgnoredVersion;
			var updateInfo = await updateService.CheckForUpdatesAsync(currentVersion, lastIgnoredVersion);

		// ✅ ДИАЛОГ: показываем только если есть список версий
		if (updateInfo != null && updateInfo.NewVersionAvailable && updateInfo.AvailableVersions != null && updateInfo.AvailableVersions.Count > 0)
		{
			Logger.Info("Найдены обновления, показываем окно уведомления");
			// ✅ Получаем новейшую версию по vid из списка версий
			string? newestVersion = null;
			// Entries with a null VersionId are skipped. If none remain, nothing is recorded when
			// the window closes.
			foreach (var version in updateInfo.AvailableVersions)
			{
				if (version.VersionId != null)
				{
					if (newestVersion == null || CompareVersions(version.VersionId, newestVersion) > 0)
					{
						newestVersion = version.VersionId;
					}
				}
			}
			var finalNewestVersion = newestVersion;
			// Показываем окно на UI потоке
			await Dispatcher.UIThread.InvokeAsync(async () =>
			{
				// Whichever way the window closes, the newest version is stored as
				// LastIgnoredVersion, and the next check receives it. This only happens when a
				// cached config exists.
				var updateWindow = new Views.UpdateWindow(updateInfo, async () =>
				{
					// При закрытии окна (OK или ставим позже) - сохраняем versionid в lastIgnoredVersion
					if (finalNewestVersion != null)
					{
						try
						{
							var cfg = Services.ConfigManager.GetCached();
							if (cfg != null)
							{
								cfg.LastIgnoredVersion = finalNewestVersion;
								await Services.ConfigManager.UpdateConfigAsync(cfg);
								Logger.Info($"Сохранена проигнорированная версия: {finalNewestVersion}");
							}
						}
						catch (Exception ex)
						{
							Logger.Error("Ошибка при сохранении проигнорированной версии", ex);
						}
					}
				});
				if (desktop.MainWindow != null)
				{
					await updateWindow.ShowDialogAsync(desktop.MainWindow);
				}
				else
				{
					updateWindow.Show();
				}
			});
		}
		}
		catch (Exception ex)
		{
			Logger.Error("Ошибка при проверке обновлений", ex);
		}
	}

	/// <summary>
	/// Сравнивает две версии в формате X.Y.Z
	/// </summary>
	private static int CompareVersions(string v1, string v2)
	{
		// Segments are compared numerically and missing segments count as 0: "1.10" is newer than
		// "1.2", and "1.0" equals "1.0.0". A non-numeric segment makes int.Parse throw, which
		// CheckForUpdatesAsync catches, so no dialog appears.
		var parts1 = v1.Split('.');
		var parts2 = v2.Split('.');
		
		var maxLength = Math.Max(parts1.Length, parts2.Length);
		for (int i = 0; i < maxLength; i++)
		{
			var p1 = i < parts1.Length ? int.Parse(parts1[i]) : 0;
			var p2 = i < parts2.Length ? int.Parse(parts2[i]) : 0;
			
			if (p1 != p2)
				return p1.CompareTo(p2);
		}
		
		return 0;
	}

	/// <summary>
	/// From a background thread this waits only until the error window is shown, not until it
	/// closes. The process exits when the window closes, or at once with code 1 if showing it
	/// fails.
	/// </summary>
	private void ShowFatalConfigErrorAndExit(string message)
	{
		try
		{
			if (Dispatcher.UIThread.CheckAccess())
			{
				ShowErrorWindow(message);
			}
			else
			{
				Dispatcher.UIThread.InvokeAsync(() => ShowErrorWindow(message), DispatcherPriority.Normal).GetAwaiter().GetResult();
			}
		}
		catch (Exception ex)
		{
			Logger.Error("Ошибка при показе окна фатальной ошибки конфига", ex);
			Environment.Exit(1);
		}
	}
	
	/// <summary>
	/// Only the exception type picks the message; the details go to the log alone. A socket failure
	/// inside HttpRequestException means the server could not be reached.
	/// </summary>
	private string GetErrorMessage(Exception ex)
	{
		// Проверяем типы исключений для предоставления понятных сообщений
		if (ex is HttpRequestException httpEx)
		{
			// Ошибка подключения к серверу
			if (httpEx.InnerException is System.Net.Sockets.SocketException socketEx)
			{
				return $"Не удалось подключиться к серверу.";
			}
			return $"Ошибка связи с сервером.";
		}

		// По умолчанию - общая ошибка
		return $"Ошибка загрузки настроек. Пожалуйста, попробуйте позже.";
	}
	
	private void ShowErrorWindow(string message)
	{
		try
		{
			var window = new Views.MessageWindow();
			if (window.FindControl<TextBlock>("MessageText") is { } txt)
			{
				txt.Text = message;
			}
			// The process always exits with code 1 when this window closes, whichever branch shows
			// it.
			window.Closed += (_, _) => Environment.Exit(1);

			if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desk)
			{
				if (desk.MainWindow != null)
				{
					window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
					window.ShowDialog(desk.MainWindow);
				}
				else
				{
					window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
					window.ShowInTaskbar = true;
					// With no main window yet, the error window becomes MainWindow so the lifetime
					// has a window to keep open.
					desk.MainWindow = window;
					window.Show();
				}
			}
			else
			{
				window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
				window.ShowInTaskbar = true;
				window.Show();
			}
		}
		catch (Exception ex)
		{
			Logger.Error("Ошибка при показе окна фатальной ошибки конфига в UI потоке", ex);
			Environment.Exit(1);
		}
	}
}
