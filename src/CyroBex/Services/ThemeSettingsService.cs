/*
 * Loads light and dark color settings from a JSON file once per process and caches them in a
 * static field behind a lock. Before caching, the code checks that both sections exist and that
 * every public string property in each one is non-blank. If loading fails, the error is logged and
 * rethrown and nothing is cached, so the next call retries. GetColors returns the dark section
 * only for "dark" in any letter case.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using CyroBex.Models;
using CyroBex.Utils;

namespace CyroBex.Services;

/// <summary>
/// Сервис для загрузки настроек темы из Themes/ThemeSettings.json.
/// </summary>
public class ThemeSettingsService
{
    private const string ThemeSettingsFileName = "ThemeSettings.json";
    /// <summary>
    /// Stays null until the first successful load and is shared by all callers.
    /// </summary>
    private static ThemeSettings? _cachedSettings;
    private static readonly object _lock = new();

    /// <summary>
    /// Загружает настройки темы из файла ThemeSettings.json.
    /// </summary>
    public static ThemeSettings LoadSettings()
    {
        // The lock covers both the cache check and the load, so concurrent first calls read the
        // file only once.
        lock (_lock)
        {
            if (_cachedSettings != null)
            {
                return _cachedSettings;
            }

            try
            {
                var path = ResolveSettingsPath();
                var json = File.ReadAllText(path);
                var settings = JsonSerializer.Deserialize<ThemeSettings>(json);

                // A file containing just JSON null deserializes to null and is rejected here.
                if (settings == null)
                {
                    throw new InvalidDataException("Не удалось десериализовать ThemeSettings.json");
                }

                // Validation runs before caching, so an incomplete file is never cached.
                ValidateThemeSettings(settings);

                _cachedSettings = settings;
                Logger.Info("Настройки темы загружены из файла");
                return _cachedSettings;
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка при загрузке настроек темы", ex);
                throw;
            }
        }
    }

    /// <summary>
    /// Возвращает цвета для указанной темы.
    /// </summary>
    public static ThemeColors GetColors(string theme)
    {
        var settings = LoadSettings();
        // A null theme makes the comparison false and returns the light colors, as does any other
        // value, for example "night"; "DARK" returns the dark colors.
        return theme?.ToLowerInvariant() == "dark" ? settings.Dark : settings.Light;
    }

    private static string ResolveSettingsPath()
    {
        // If no directory can be derived from the assembly location, the first candidate is
        // skipped and the relative path is tried.
        var baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (!string.IsNullOrEmpty(baseDir))
        {
            var candidate = Path.Combine(baseDir, "Themes", ThemeSettingsFileName);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        // A relative path, resolved against the process's current working directory.
        var projectPath = Path.Combine("Themes", ThemeSettingsFileName);
        if (File.Exists(projectPath))
        {
            return projectPath;
        }

        throw new FileNotFoundException("Файл настроек темы не найден ни по пути исполняемого файла, ни в каталоге проекта: " + projectPath);
    }

    private static void ValidateThemeSettings(ThemeSettings settings)
    {
        if (settings.Light == null || settings.Dark == null)
        {
            throw new InvalidDataException("В ThemeSettings.json должны быть секции 'light' и 'dark'");
        }

        ValidateColors(settings.Light, "light");
        ValidateColors(settings.Dark, "dark");
    }

    private static void ValidateColors(ThemeColors colors, string themeName)
    {
        // Only public instance properties of type string are checked. The first one that is null,
        // empty or whitespace stops the load with a message naming that property and the theme.
        var props = typeof(ThemeColors).GetProperties(BindingFlags.Public | BindingFlags.Instance);
        foreach (var prop in props)
        {
            if (prop.PropertyType != typeof(string))
            {
                continue;
            }

            var value = prop.GetValue(colors) as string;
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidDataException($"В ThemeSettings.json не заполнено значение '{prop.Name}' для темы '{themeName}'");
            }
        }
    }
}
