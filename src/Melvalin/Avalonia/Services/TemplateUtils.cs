/*
 * Template and language helpers over app config. They send a template description to the STT
 * prompt API in the background and return the selected shot and review-code templates with bounds
 * checks. They also keep the foreign-interview answer and audio language settings in step with the
 * UI language. Language codes are cut down to a lowercase primary subtag, defaulting to "ru",
 * before display names are looked up.
 */
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;

namespace Melvalin.Avalonia.Services;

internal static class TemplateUtils
{
    private static readonly SttPromptApiService SttPromptApiService = new();

    public static void ScheduleSttPromptProcessing(TemplateModel template)
    {
        var userId = AppState.UserId;
        var description = template?.Description;
        // Nothing is sent without a user id and a non-blank description. Otherwise the request
        // runs in the background, and failures are logged, not rethrown, so the caller neither
        // waits nor sees errors.
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(description))
        {
            return;
        }

        _ = SafeTask.Run(async () =>
        {
            try
            {
                await SttPromptApiService.ProcessTemplateAsync(userId, description).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogHelper.Log("[SttPrompt] Saved template processing request failed: " + ex.Message, ex);
            }
        }, "SttPrompt.ProcessTemplate");
    }

    public static ShotTemplateModel? GetShotTemplate()
    {
        var config = AppState.RuntimeConfig;
        var index = config.SelectedShotTemplateIndex;
        // An out-of-range index, such as a negative one, gives null instead of throwing.
        if (index < 0 || index >= config.ShotTemplates.Count)
        {
            return null;
        }

        return config.ShotTemplates[index];
    }

    public static ReviewCodeTemplateModel? GetReviewTemplate()
    {
        var config = AppState.RuntimeConfig;
        var index = config.SelectedReviewCodeTemplateIndex;
        if (index < 0 || index >= config.ReviewCodeTemplateModels.Count)
        {
            return null;
        }

        return config.ReviewCodeTemplateModels[index];
    }

    public static bool UpdateForeignInterviewDefaultsOnLanguageChange(JsonConfigStore config, string oldLanguage,
        string newLanguage)
    {
        var previousUiLanguage = NormalizeLanguage(oldLanguage);
        var updatedUiLanguage = NormalizeLanguage(newLanguage);
        // For example, "en-US" and "EN_gb" both normalize to "en", so the method returns false and
        // leaves config unchanged.
        if (string.Equals(previousUiLanguage, updatedUiLanguage, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return ApplyForeignInterviewDefaults(config, updatedUiLanguage);
    }

    public static bool SyncForeignInterviewDefaultsToCurrentLanguage(JsonConfigStore config)
    {
        // Falls back to the system-detected language when config has no "Language" entry.
        var uiLanguage = config.GetString("Language", ChatWindow.Localization.TranslationManager.DetectSystemLanguage());
        return ApplyForeignInterviewDefaults(config, uiLanguage);
    }

    private static bool ApplyForeignInterviewDefaults(JsonConfigStore config, string uiLanguage)
    {
        var normalizedUiLanguage = NormalizeLanguage(uiLanguage);
        // The two lookups differ only in their first argument: the UI language here, "en" on the
        // next line.
        var nativeName = LanguageDisplayNames.GetDisplayName(normalizedUiLanguage, normalizedUiLanguage);
        var englishName = LanguageDisplayNames.GetDisplayName("en", normalizedUiLanguage);
        var defaultAudioLanguages = new List<string>();
        if (!string.IsNullOrWhiteSpace(englishName))
        {
            defaultAudioLanguages.Add(englishName);
        }

        // The native name is added only when it differs case-insensitively from the English name,
        // so an English UI gets a one-entry list.
        if (!string.IsNullOrWhiteSpace(nativeName) &&
            !string.Equals(nativeName, englishName, StringComparison.OrdinalIgnoreCase))
        {
            defaultAudioLanguages.Add(nativeName);
        }

        // The answer language is compared case-sensitively, and the audio list case-insensitively
        // in order. Both values are written either way, so the return value only reports whether
        // they differed.
        var hasChanges =
            !string.Equals(config.GetString("DefaultForeignInterviewAnswerLanguage", string.Empty),
                nativeName, StringComparison.Ordinal) ||
            !config.GetList<string>("DefaultForeignInterviewAudioLanguages")
                .SequenceEqual(defaultAudioLanguages, StringComparer.OrdinalIgnoreCase);

        config.SetString("DefaultForeignInterviewAnswerLanguage", nativeName);
        config.SetList("DefaultForeignInterviewAudioLanguages", defaultAudioLanguages);
        return hasChanges;
    }

    private static string NormalizeLanguage(string? language)
    {
        if (string.IsNullOrWhiteSpace(language))
        {
            return "ru";
        }

        var trimmed = language.Trim();
        // For example, " pt-BR " becomes "pt" and "zh_Hant" becomes "zh". A separator at index 0,
        // as in "-en", keeps the whole trimmed string.
        var separatorIndex = trimmed.IndexOfAny(['-', '_']);
        var normalized = separatorIndex > 0 ? trimmed[..separatorIndex] : trimmed;
        return normalized.ToLowerInvariant();
    }
}
