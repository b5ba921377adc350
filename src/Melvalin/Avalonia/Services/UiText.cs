/*
 * Fetches UI strings after initializing the translation manager with the given language on every
 * lookup, and maps STT model ids to their display-name keys.
 */
using ChatWindow.Localization;

namespace Melvalin.Avalonia.Services;

internal static class UiText
{
    public static string Get(string? language, string key)
    {
        TranslationManager.Initialize(language);
        return TranslationManager.GetUiTranslation(key);
    }

    public static string GetSttModelName(string? language, string? model)
    {
        // Matching ignores case; a null or unknown model gets the Russian model name.
        return (model ?? "RU").ToUpperInvariant() switch
        {
            "MULTI_LANG_STREAM" => Get(language, "stt_model_multilang_stream"),
            "MULTI_LANG" => Get(language, "stt_model_multilang"),
            _ => Get(language, "stt_model_ru")
        };
    }
}
