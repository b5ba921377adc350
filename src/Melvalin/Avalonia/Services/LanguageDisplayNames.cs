/*
 * Turns a language code or a language name into a display name in Russian or English, depending on
 * the UI language. GetDisplayName normalizes the UI language and resolves the input to a
 * two-letter key. It does this first by code and then by matching the values of either name table.
 * GetLocalizedName then picks the Russian table for a "ru" UI and the English table for anything
 * else, falling back to the bare code. Blank languages default to "ru" in NormalizeLanguage, so an
 * empty UI language yields Russian names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melvalin.Avalonia.Services;

internal static class LanguageDisplayNames
{
    /// <summary>
    /// Both tables use the same twelve keys and compare them case-insensitively, so "EN" finds the
    /// "en" entry.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> RuNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["ru"] = "Русский",
        ["en"] = "Английский",
        ["es"] = "Испанский",
        ["fr"] = "Французский",
        ["de"] = "Немецкий",
        ["tr"] = "Турецкий",
        ["ja"] = "Японский",
        ["ko"] = "Корейский",
        ["zh"] = "Китайский",
        ["it"] = "Итальянский",
        ["pl"] = "Польский",
        ["nl"] = "Нидерландский"
    };

    private static readonly IReadOnlyDictionary<string, string> EnNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["ru"] = "Russian",
        ["en"] = "English",
        ["es"] = "Spanish",
        ["fr"] = "French",
        ["de"] = "German",
        ["tr"] = "Turkish",
        ["ja"] = "Japanese",
        ["ko"] = "Korean",
        ["zh"] = "Chinese",
        ["it"] = "Italian",
        ["pl"] = "Polish",
        ["nl"] = "Dutch"
    };

    public static string GetDisplayName(string codeOrName, string uiLanguage)
    {
        var uiLanguageCode = NormalizeLanguage(uiLanguage);
        // With no input, the UI language's own name is shown; e.g. uiLanguage "en-US" normalizes
        // to "en" and returns "English".
        if (string.IsNullOrWhiteSpace(codeOrName))
        {
            return GetLocalizedName(uiLanguageCode, uiLanguageCode);
        }

        var languageCode = TryResolveLanguageCode(codeOrName);
        // Input that matches neither a code nor a name is passed through trimmed, so an unknown
        // name such as "Klingon" shows as typed.
        return languageCode is null
            ? codeOrName.Trim()
            : GetLocalizedName(languageCode, uiLanguageCode);
    }

    private static string GetLocalizedName(string languageCode, string uiLanguageCode)
    {
        if (string.Equals(uiLanguageCode, "ru", StringComparison.OrdinalIgnoreCase) &&
            RuNames.TryGetValue(languageCode, out var ruName))
        {
            return ruName;
        }

        if (string.Equals(uiLanguageCode, "en", StringComparison.OrdinalIgnoreCase) &&
            EnNames.TryGetValue(languageCode, out var enName))
        {
            return enName;
        }

        // Any UI language other than ru or en, e.g. "de", gets the English name; a code found in
        // neither table, reachable only from the blank-input branch with a UI language like "xx",
        // is returned as "xx".
        return EnNames.TryGetValue(languageCode, out var fallbackEnName)
            ? fallbackEnName
            : languageCode;
    }

    private static string? TryResolveLanguageCode(string codeOrName)
    {
        // Region suffixes are dropped and case lowered, so "EN_gb" resolves to "en".
        var normalized = NormalizeLanguage(codeOrName);
        if (RuNames.ContainsKey(normalized) || EnNames.ContainsKey(normalized))
        {
            return normalized;
        }

        // FirstOrDefault on key/value pairs yields a default pair whose Key is null when nothing
        // matches, which the null check below relies on; Russian names are tried before English,
        // both case-insensitively, so "english" resolves to "en".
        var nameKey = RuNames.FirstOrDefault(x =>
            string.Equals(x.Value, codeOrName.Trim(), StringComparison.OrdinalIgnoreCase)).Key;
        if (nameKey is not null)
        {
            return nameKey;
        }

        return EnNames.FirstOrDefault(x =>
            string.Equals(x.Value, codeOrName.Trim(), StringComparison.OrdinalIgnoreCase)).Key;
    }

    private static string NormalizeLanguage(string language)
    {
        if (string.IsNullOrWhiteSpace(language))
        {
            return "ru";
        }

        var trimmed = language.Trim();
        var separator = trimmed.IndexOfAny(new[] { '-', '_' });
        // The separator must be past position 0, so "-en" is kept whole and lowered rather than
        // becoming an empty string.
        return (separator > 0 ? trimmed[..separator] : trimmed).ToLowerInvariant();
    }
}
