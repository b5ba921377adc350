namespace Melvalin.Avalonia.Services;

/// <summary>
/// Language names for the speech-recognition and translation settings of a template.
/// </summary>
internal static class WhisperLanguageCodes
{
    /// <summary>
    /// A code ("en") or a name in Russian or English becomes the name in the UI language; blank
    /// input stays empty and an unknown name comes back trimmed.
    /// </summary>
    public static string CodeOrNameToDisplayName(string codeOrName)
        => string.IsNullOrWhiteSpace(codeOrName)
            ? string.Empty
            : LanguageDisplayNames.GetDisplayName(codeOrName, ChatWindow.Localization.TranslationManager.GetCurrentLanguage());
}
