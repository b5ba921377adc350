using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using ChatWindow.Localization;
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// The JSON body of an answer request (AnswerRequestModel): the question, the chat history, the
/// selected template and the answer models and options from the runtime configuration.
/// </summary>
internal static class AnswerRequestPayloadBuilder
{
    public static string BuildPayload(
        ITemplateProvider templateProvider,
        string question,
        bool manualRequest,
        bool retryQuestion,
        List<ChatHistoryMessage> chatHistory,
        bool reviewCode,
        bool screenShot,
        bool includeImagesInPayload,
        bool? useKnowledge,
        bool fromInputLine,
        bool advisorRequest)
    {
        var config = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig();
        var template = templateProvider.GetSelectedTemplateModel();
        var request = new AnswerRequestModel
        {
            UserId = AppState.UserId,
            TemplateData = new TemplateModelDto
            {
                TemplateDescription = template.Description,
                TemplateAnswerType = template.AnswerType,
                SourceLanguage = ToDisplayName(template.SourceLanguage),
                TranslationLanguage = ToDisplayName(template.TranslationLanguage),
                RecognizedPhrasesTranslationLanguage = ToDisplayName(template.RecognizedPhrasesTranslationLanguage),
                TranslateAnswerToSourceLanguage = template.TranslateAnswerToSourceLanguage,
                AudioLanguages = template.AudioLanguages.Select(WhisperLanguageCodes.CodeOrNameToDisplayName).ToList()
            },
            ChatHistory = chatHistory,
            Text = question,
            AiModel = config.AiModel,
            AiModelEffort = config.AiModelEffort,
            ShotAiModel = config.ShotAiModel,
            ShotAiModelEffort = config.ShotAiModelEffort,
            ManualRequest = manualRequest,
            RetryQuestion = retryQuestion,
            SendToTelegram = ShouldSendToTelegram(),
            ReviewCode = reviewCode,
            ShowAiReasoning = AppState.Config.GetBool("ShowAiReasoning", false),
            UseKnowledge = useKnowledge == true,
            FromInputLine = fromInputLine,
            VmDetected = AppState.VmDetected,
            Language = TranslationManager.GetCurrentLanguageTag(),
            AdvisorRequest = advisorRequest,
            CustomApiConfig = config.UseCustomApiKey
                ? new CustomApiConfig
                {
                    Provider = config.CustomApiProvider.ToString(),
                    ApiKey = config.CustomApiKey,
                    AiModelName = config.CustomAiModelName,
                    AiModelEffort = config.CustomAiModelEffort
                }
                : null,
            ShotTemplateData = screenShot ? TemplateUtils.GetShotTemplate() : null,
            ReviewCodeTemplateData = reviewCode ? TemplateUtils.GetReviewTemplate() : null
        };

        // Images normally go as multipart parts; inline they travel as base64.
        if (includeImagesInPayload)
        {
            var images = AppState.LastScreenShotBytesBatch.Count > 0
                ? AppState.LastScreenShotBytesBatch
                : AppState.LastScreenShotBytes is { Length: > 0 } single ? [single] : [];
            request.ImagesBase64 = images.Select(Convert.ToBase64String).ToList();
            request.ImageBase64 = request.ImagesBase64.LastOrDefault();
        }

        return JsonSerializer.Serialize(request);
    }

    /// <summary>
    /// With sending on, answers go to Telegram always, or in the WHEN_HIDDEN mode only while the
    /// main window is hidden or minimized.
    /// </summary>
    private static bool ShouldSendToTelegram()
    {
        if (!AppState.Config.GetBool("SendAnswersToTelegram", false))
            return false;

        return string.Equals(AppState.Config.GetString("SendAnswersToTelegramMode", nameof(SendAnswersToTelegramMode.WHEN_HIDDEN)), nameof(SendAnswersToTelegramMode.ALWAYS), StringComparison.OrdinalIgnoreCase)
            || Dispatcher.UIThread.Invoke(() => Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } window }
                && (!window.IsVisible || window.WindowState == WindowState.Minimized));
    }

    private static string? ToDisplayName(string? language)
        => string.IsNullOrWhiteSpace(language) ? null : WhisperLanguageCodes.CodeOrNameToDisplayName(language);
}
