using Avalonia.Controls;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Utils;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Действие горячей клавиши для быстрого/умного ответа от ИИ.
/// </summary>
static class AiResponseModeHotkeyAction
{
    /// <summary>
    /// Hotkey identifier; changing it orphans bindings saved under the old id.
    /// </summary>
    public const string ActionId = "ToggleAiResponseMode";
    public const string Category = "Модели ИИ";
    public const string DisplayName = "Переключение режима модели ИИ (быстрый/умный)";
}
