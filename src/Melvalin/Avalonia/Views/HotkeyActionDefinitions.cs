using System;
using System.Collections.Generic;
using System.Linq;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// The hotkey actions the main window executes, with their default gestures.
/// </summary>
internal static class HotkeyActionDefinitions
{
    private static readonly (string Id, string Category, string DisplayName, string Gesture, string MacGesture)[] Definitions =
    [
        ("ToggleSession", "Сессия", "Старт/стоп сессии", "Ctrl+Shift+S", "Cmd+Shift+S"),
        ("GetAnswer", "Ответ", "Получить ответ", "Ctrl+Shift+A", "Cmd+Shift+A"),
        ("GetAnswerWithKnowledge", "Ответ", "Ответ с базой знаний", "Ctrl+Shift+K", "Cmd+Shift+K"),
        ("TranslateLastMessage", "Ответ", "Перевести последнее сообщение", "Ctrl+Shift+T", "Cmd+Shift+T"),
        ("Screenshot", "Скриншот", "Снимок экрана", "Ctrl+Shift+X", "Cmd+Shift+X"),
        ("ScreenshotBySelection", "Скриншот", "Снимок области экрана", "Ctrl+Shift+Z", "Cmd+Shift+Z"),
        ("CodeReview", "Скриншот", "Код-ревью с экрана", "Ctrl+Shift+R", "Cmd+Shift+R"),
        ("AddMultishot", "Скриншот", "Добавить снимок в мультишот", "Ctrl+Shift+M", "Cmd+Shift+M"),
        ("BrowserText", "Скриншот", "Текст страницы из браузера", "Ctrl+Shift+B", "Cmd+Shift+B"),
        ("BrowserCodeReview", "Скриншот", "Код-ревью страницы из браузера", "Ctrl+Shift+E", "Cmd+Shift+E"),
        ("ClearContext", "Чат", "Очистка контекста", "Ctrl+Shift+C", "Cmd+Shift+C"),
        ("ClearChat", "Чат", "Очистка чата", "Ctrl+Shift+D", "Cmd+Shift+D"),
        ("ScrollToBottom", "Чат", "Промотать в конец чата", "Ctrl+Shift+End", "Cmd+Shift+End"),
        ("ToggleAudioSource", "Сессия", "Смена источника звука", "Ctrl+Shift+Q", "Cmd+Shift+Q"),
        ("ToggleAiResponseMode", "Ответ", "Быстрый/умный режим ответа", "Ctrl+Shift+F", "Cmd+Shift+F"),
        ("SwitchTab", "Окно", "Чат/заметки", "Ctrl+Tab", "Cmd+Tab"),
        ("ToggleMouseCursorProtection", "Окно", "Защита курсора", "Ctrl+Shift+P", "Cmd+Shift+P"),
        ("MoveWindowLeft", "Окно", "Сдвинуть окно влево", "Ctrl+Alt+Left", "Cmd+Alt+Left"),
        ("MoveWindowRight", "Окно", "Сдвинуть окно вправо", "Ctrl+Alt+Right", "Cmd+Alt+Right"),
        ("MoveWindowUp", "Окно", "Сдвинуть окно вверх", "Ctrl+Alt+Up", "Cmd+Alt+Up"),
        ("MoveWindowDown", "Окно", "Сдвинуть окно вниз", "Ctrl+Alt+Down", "Cmd+Alt+Down"),
    ];

    public static string GetDefaultGesture(string id, bool isMac)
    {
        var definition = Definitions.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
        return definition.Id == null ? string.Empty : isMac ? definition.MacGesture : definition.Gesture;
    }

    public static List<HotkeyActionConfig> CreateDefaults(bool isMac)
    {
        return Definitions
            .Select((x, index) => new HotkeyActionConfig(x.Id, x.Category, x.DisplayName, isMac ? x.MacGesture : x.Gesture) { DefaultIndex = index })
            .ToList();
    }
}
