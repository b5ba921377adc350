using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Hotkeys saved in the user data hotkeys file. Every defined action is present after Load: a
/// saved entry keeps its gestures, a missing one gets its default.
/// </summary>
internal static class HotkeysConfigStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

    public static List<HotkeyActionConfig> Load()
    {
        var saved = ReadSaved();
        var actions = HotkeyActionDefinitions.CreateDefaults(OperatingSystem.IsMacOS());
        foreach (var action in actions)
        {
            var stored = saved.FirstOrDefault(x => string.Equals(x.Id, action.Id, StringComparison.OrdinalIgnoreCase));
            if (stored == null)
                continue;

            action.Gesture = stored.Gesture ?? string.Empty;
            action.MouseGesture = stored.MouseGesture ?? string.Empty;
        }

        // Actions added elsewhere (answer clarifications, model switches) are kept as saved.
        actions.AddRange(saved.Where(x => actions.All(a => !string.Equals(a.Id, x.Id, StringComparison.OrdinalIgnoreCase))));
        return actions;
    }

    public static void Save(IEnumerable<HotkeyActionConfig> actions)
    {
        var path = UserDataPaths.HotkeysFilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(actions.ToList(), SerializerOptions));
    }

    private static List<HotkeyActionConfig> ReadSaved()
    {
        foreach (var path in UserDataPaths.HotkeysReadPaths)
        {
            try
            {
                if (File.Exists(path))
                    return JsonSerializer.Deserialize<List<HotkeyActionConfig>>(File.ReadAllText(path)) ?? [];
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                LogHelper.Log($"Не удалось прочитать горячие клавиши из {path}: {ex.Message}", ex);
            }
        }

        return [];
    }
}
