using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Melvalin.Avalonia.Services;

namespace ChatWindow.Localization;

/// <summary>
/// UI texts by key and language, read from the embedded translations.json
/// ({"ru": {"key": "text"}, ...}). Russian is the language of the UI's own text: a language or key
/// missing from the file falls back to Russian, and a missing Russian text to the key itself.
/// </summary>
internal static class TranslationManager
{
    private const string DefaultLanguage = "ru";
    private static readonly Lazy<Dictionary<string, Dictionary<string, string>>> Translations = new(LoadTranslations);
    private static string _currentLanguage = DefaultLanguage;

    public static void Initialize(string? language)
    {
        _currentLanguage = NormalizeLanguage(string.IsNullOrWhiteSpace(language) ? DetectSystemLanguage() : language);
    }

    public static string GetCurrentLanguage() => _currentLanguage;

    public static string GetCurrentLanguageTag() => _currentLanguage;

    /// <summary>
    /// The two-letter code of the system's UI language; "ru" when it has none.
    /// </summary>
    public static string DetectSystemLanguage()
    {
        var language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return string.IsNullOrWhiteSpace(language) || language == "iv" ? DefaultLanguage : language.ToLowerInvariant();
    }

    public static string GetUiTranslation(string key)
    {
        if (TryGet(_currentLanguage, key, out var text) || TryGet(DefaultLanguage, key, out text))
            return text;

        return key;
    }

    public static string GetTranslation(string key) => GetUiTranslation(key);

    public static string FormatUi(string key, params object?[] args)
    {
        return string.Format(CultureInfo.CurrentCulture, GetUiTranslation(key), args);
    }

    /// <summary>
    /// Translates UI text written in Russian, or gives a key's text when the text is a key: in
    /// Russian, or when no translation exists, the text comes back as it is.
    /// </summary>
    public static string TranslateUiText(string text)
    {
        if (!string.IsNullOrEmpty(text) && (TryGet(_currentLanguage, text, out var keyText) || TryGet(DefaultLanguage, text, out keyText)))
            return keyText;

        if (string.IsNullOrEmpty(text) || _currentLanguage == DefaultLanguage ||
            !Translations.Value.TryGetValue(DefaultLanguage, out var russian))
            return text;

        foreach (var (key, value) in russian)
        {
            if (string.Equals(value, text, StringComparison.Ordinal) && TryGet(_currentLanguage, key, out var translated))
                return translated;
        }

        return text;
    }

    public static string? TranslateText(string? text) => text == null ? null : TranslateUiText(text);

    /// <summary>
    /// Translates the texts of a window or panel and of everything inside it.
    /// </summary>
    public static void ApplyTranslations(ILogical? root)
    {
        if (root == null || _currentLanguage == DefaultLanguage)
            return;

        switch (root)
        {
            case Window window when window.Title != null:
                window.Title = TranslateUiText(window.Title);
                break;
            case TextBlock textBlock when textBlock.Text != null:
                textBlock.Text = TranslateUiText(textBlock.Text);
                break;
            case ContentControl { Content: string content } contentControl:
                contentControl.Content = TranslateUiText(content);
                break;
            case TextBox textBox when textBox.PlaceholderText != null:
                textBox.PlaceholderText = TranslateUiText(textBox.PlaceholderText);
                break;
        }

        foreach (var child in root.LogicalChildren.ToList())
            ApplyTranslations(child);
    }

    private static bool TryGet(string language, string key, out string text)
    {
        text = string.Empty;
        return Translations.Value.TryGetValue(language, out var texts) && texts.TryGetValue(key, out text!);
    }

    private static string NormalizeLanguage(string language)
    {
        var trimmed = language.Trim();
        var separator = trimmed.IndexOfAny(['-', '_']);
        return (separator > 0 ? trimmed[..separator] : trimmed).ToLowerInvariant();
    }

    private static Dictionary<string, Dictionary<string, string>> LoadTranslations()
    {
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Melvalin.Avalonia.Localization.translations.json");
            if (stream != null)
                return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream) ?? [];
        }
        catch (Exception ex)
        {
            LogHelper.Log("Не удалось загрузить переводы: " + ex.Message, ex);
        }

        return [];
    }
}
