/*
 * Defines the data the client keeps in memory, reads from settings or server replies, and sends as
 * JSON to the answer and recognition services. ChatRoleHelper maps a ChatRole in three ways: to a
 * display label, to the lowercase wire name kept in chat history, and to the system/user/assistant
 * roles an AI chat API expects. AnswerRequestModel gathers the template, chat history and model
 * choices for one answer request, and JsonPropertyName attributes fix its camelCase keys.
 * AnswerClarificationModel upgrades entries saved with the older single Text field into Title and
 * PromptText through Normalize. ServerConfig supplies fallback limits when no server values are
 * available.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Models
{
    /// <summary>
    /// CreatedAt is fixed when the message is built, while its text, role and deletion or cutoff
    /// flags can change afterwards.
    /// </summary>
    internal sealed class ChatMessage
    {
        public ChatMessage(string text, ChatRole role, DateTime? createdAt = null)
        {
            Text = text;
            Role = role;
            // With no timestamp given, the message takes local time rather than UTC, so it
            // compares consistently only with other local times.
            CreatedAt = createdAt ?? DateTime.Now;
        }

        public ChatRole Role { get; set; }

        public string Text { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsContextCutoffMarker { get; set; }
        public string? LocalScreenshotPath { get; set; }
        /// <summary>
        /// A message counts as a screenshot reference only when the path has a non-whitespace
        /// character, so setting the path to an empty or blank string turns the flag off.
        /// </summary>
        public bool IsScreenshotReference => !string.IsNullOrWhiteSpace(LocalScreenshotPath);
        public DateTime CreatedAt { get; }
    }

    internal static class ChatRoleHelper
    {
        /// <summary>
        /// Only the two speech sides count here; SYSTEM, ASSISTANT and TRANSLATE do not.
        /// </summary>
        public static bool IsUserSide(ChatRole role)
        {
            return role is ChatRole.INTERVIEWER or ChatRole.CANDIDATE;
        }

        public static string GetHistoryRoleName(ChatRole role)
        {
            // Any role not listed, INTERVIEWER included, gets the interviewer label.
            return role switch
            {
                ChatRole.SYSTEM => "System",
                ChatRole.ASSISTANT => "ИИ",
                ChatRole.TRANSLATE => "Перевод",
                ChatRole.CANDIDATE => "Кандидат",
                _ => "Интервьюер",
            };
        }

        public static string ToWireRole(ChatRole role)
        {
            // Wire names are the lowercase enum names, and FromWireRole reverses them, so all five
            // listed roles survive a round trip through history JSON.
            return role switch
            {
                ChatRole.SYSTEM => "system",
                ChatRole.ASSISTANT => "assistant",
                ChatRole.INTERVIEWER => "interviewer",
                ChatRole.CANDIDATE => "candidate",
                ChatRole.TRANSLATE => "translate",
                _ => "interviewer",
            };
        }

        /// <summary>
        /// Folds five roles into three API roles: SYSTEM gives "system", INTERVIEWER, CANDIDATE and
        /// TRANSLATE give "user", and any other role, such as ASSISTANT, gives "assistant".
        /// </summary>
        public static string ToApiRole(ChatRole role)
        {
            if (role == ChatRole.SYSTEM)
            {
                return "system";
            }

            return IsUserSide(role) || role == ChatRole.TRANSLATE
                ? "user"
                : "assistant";
        }

        public static ChatRole FromWireRole(string? role)
        {
            // Case and surrounding spaces are ignored, so " Candidate " gives CANDIDATE. Null,
            // empty, "interviewer" and any unknown text all give INTERVIEWER, so a bad value never
            // throws.
            return (role ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "system" => ChatRole.SYSTEM,
                "assistant" => ChatRole.ASSISTANT,
                "candidate" => ChatRole.CANDIDATE,
                "translate" => ChatRole.TRANSLATE,
                _ => ChatRole.INTERVIEWER,
            };
        }
    }

    /// <summary>
    /// Serialized as a role/content pair. Role is hidden from JSON and travels only through
    /// WireRole, so deserializing sets Role through FromWireRole.
    /// </summary>
    internal sealed class ChatHistoryMessage
    {
        [JsonIgnore]
        public ChatRole Role { get; set; }

        [JsonPropertyName("role")]
        public string WireRole
        {
            get => ChatRoleHelper.ToWireRole(Role);
            set => Role = ChatRoleHelper.FromWireRole(value);
        }

        [JsonPropertyName("content")]
        public string Content { get; set; } = string.Empty;
    }

    internal sealed class SpeechRecognizeResultMessage
    {
        /// <summary>
        /// Source stays null unless set. Type and Alternatives start empty rather than null, so
        /// readers can use them without null checks.
        /// </summary>
        public AudioSourceType? Source { get; set; }

        public string Type { get; set; } = string.Empty;
        public List<string> Alternatives { get; set; } = [];
    }

    internal sealed class TemplateModel
    {
        /// <summary>
        /// Strings and the language list start empty rather than null.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public bool TranslateAnswerToSourceLanguage { get; set; }
        public string SourceLanguage { get; set; } = string.Empty;
        public string TranslationLanguage { get; set; } = string.Empty;
        public string RecognizedPhrasesTranslationLanguage { get; set; } = string.Empty;
        public RecognizedTranslationMode RecognizedTranslationMode { get; set; }
        public TemplateAnswerType AnswerType { get; set; }
        public List<string> AudioLanguages { get; set; } = [];
    }

    /// <summary>
    /// The camelCase shape sent as templateData in an answer request. Unlike TemplateModel, its
    /// strings are nullable.
    /// </summary>
    internal sealed class TemplateModelDto
    {
        [JsonPropertyName("templateDescription")]
        public string? TemplateDescription { get; set; }

        [JsonPropertyName("templateAnswerType")]
        public TemplateAnswerType TemplateAnswerType { get; set; }

        [JsonPropertyName("sourceLanguage")]
        public string? SourceLanguage { get; set; }

        [JsonPropertyName("translationLanguage")]
        public string? TranslationLanguage { get; set; }

        [JsonPropertyName("recognizedPhrasesTranslationLanguage")]
        public string? RecognizedPhrasesTranslationLanguage { get; set; }

        [JsonPropertyName("translateAnswerToSourceLanguage")]
        public bool TranslateAnswerToSourceLanguage { get; set; }

        [JsonPropertyName("audioLanguages")]
        public List<string> AudioLanguages { get; set; } = [];
    }

    internal sealed class ShotTemplateModel
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("description")]
        public string Description { get; set; } = string.Empty;
    }

    internal sealed class ReviewCodeTemplateModel
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("description")]
        public string Description { get; set; } = string.Empty;
    }

    internal sealed class AnswerRequestModel
    {
        [JsonPropertyName("userId")]
        public string UserId { get; set; } = string.Empty;

        /// <summary>
        /// The default is read from ClientDomainSettings.CurrentDomain when the request object is
        /// created, so a request built before the domain changes keeps the old value.
        /// </summary>
        [JsonPropertyName("domain")]
        public Domain Domain { get; set; } = ClientDomainSettings.CurrentDomain;

        [JsonPropertyName("templateData")]
        public TemplateModelDto? TemplateData { get; set; }

        [JsonPropertyName("chatHistory")]
        public List<ChatHistoryMessage> ChatHistory { get; set; } = [];

        [JsonPropertyName("text")]
        public string Text { get; set; } = string.Empty;

        [JsonPropertyName("answerMode")]
        public string AnswerMode { get; set; } = "ASSISTANT";

        [JsonPropertyName("aiModel")]
        public string AiModel { get; set; } = "CHAT_GPT_AUTO";

        [JsonPropertyName("aiModelEffort")]
        public string AiModelEffort { get; set; } = "low";

        [JsonPropertyName("shotAiModel")]
        public string ShotAiModel { get; set; } = "GPT_5_4";

        [JsonPropertyName("shotAiModelEffort")]
        public string ShotAiModelEffort { get; set; } = "none";

        [JsonPropertyName("manualRequest")]
        public bool ManualRequest { get; set; }

        [JsonPropertyName("retryQuestion")]
        public bool RetryQuestion { get; set; }

        [JsonPropertyName("sendToTelegram")]
        public bool SendToTelegram { get; set; }

        [JsonPropertyName("reviewCode")]
        public bool ReviewCode { get; set; }

        [JsonPropertyName("showAiReasoning")]
        public bool ShowAiReasoning { get; set; }

        [JsonPropertyName("useKnowledge")]
        public bool UseKnowledge { get; set; }

        [JsonPropertyName("fromInputLine")]
        public bool FromInputLine { get; set; }

        [JsonPropertyName("vmDetected")]
        public bool VmDetected { get; set; }

        /// <summary>
        /// Nullable, but every new request starts as WPF unless it is changed.
        /// </summary>
        [JsonPropertyName("chatType")]
        public ChatType? ChatType { get; set; } = Models.ChatType.WPF;

        [JsonPropertyName("language")]
        public string Language { get; set; } = "ru";

        [JsonPropertyName("advisorRequest")]
        public bool AdvisorRequest { get; set; }

        [JsonPropertyName("customApiConfig")]
        public CustomApiConfig? CustomApiConfig { get; set; }

        [JsonPropertyName("shotTemplateData")]
        public ShotTemplateModel? ShotTemplateData { get; set; }

        [JsonPropertyName("reviewCodeTemplateData")]
        public ReviewCodeTemplateModel? ReviewCodeTemplateData { get; set; }

        [JsonPropertyName("imageBase64")]
        public string? ImageBase64 { get; set; }

        [JsonPropertyName("imagesBase64")]
        public List<string>? ImagesBase64 { get; set; }
    }

    /// <summary>
    /// Integer limits with no initializer become 0 when the server omits them. CreateFallback sets
    /// the four history sizes so they are not left at 0.
    /// </summary>
    internal sealed class ServerConfig
    {
        public int HistorySize { get; set; }
        public int MultiLangHistorySize { get; set; }
        public int ScreenShotHistorySize { get; set; }
        public int MultiLangScreenShotHistorySize { get; set; }
        public int RetryHistorySize { get; set; } = 11;
        public int MaxTemplateLength { get; set; } = 200;
        public int ThrottleWPF { get; set; } = 50;
        public int ThrottleBrowser { get; set; } = 50;
        public int ThrottleRichText { get; set; } = 50;
        public int QuestionInputMaxLength { get; set; } = 100;
        public string? ClientId { get; set; }
        public bool ShowSessionDurationInfo { get; set; }
        public string? AnswerConnectionType { get; set; }
        public bool ShowProblemReportButton { get; set; }
        public string? VmText { get; set; }

        /// <summary>
        /// This is the only key here given an explicit snake_case name.
        /// </summary>
        [JsonPropertyName("secret_key")]
        public string? SecretKey { get; set; }

        public static ServerConfig CreateFallback()
        {
            // Only the four history sizes and the report button are set here. The other limits
            // keep their initializer values, such as RetryHistorySize 11 and MaxTemplateLength
            // 200.
            return new ServerConfig
            {
                HistorySize = 10,
                MultiLangHistorySize = 10,
                ScreenShotHistorySize = 10,
                MultiLangScreenShotHistorySize = 10,
                ShowProblemReportButton = false
            };
        }
    }

    public sealed class ClientVersionDto
    {
        public string VersionId { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }

    public sealed class UpdateResponseDto
    {
        public bool NewVersionAvailable { get; set; }
        public List<ClientVersionDto> AvailableVersions { get; set; } = [];
    }

    /// <summary>
    /// Payload is a plain string, so nested data has to be serialized to text before it goes in and
    /// parsed again after it comes out.
    /// </summary>
    internal sealed class RequestDto
    {
        [JsonPropertyName("requestType")]
        public RequestType RequestType { get; set; }

        [JsonPropertyName("payload")]
        public string? Payload { get; set; }
    }

    internal sealed class CustomApiConfig
    {
        /// <summary>
        /// Provider defaults to "OpenAI". The model names and effort stay null until they are
        /// chosen.
        /// </summary>
        [JsonPropertyName("provider")]
        public string Provider { get; set; } = "OpenAI";

        [JsonPropertyName("apiKey")]
        public string ApiKey { get; set; } = string.Empty;

        [JsonPropertyName("aiModelName")]
        public string? AiModelName { get; set; }

        [JsonPropertyName("shotAiModelName")]
        public string? ShotAiModelName { get; set; }

        [JsonPropertyName("aiModelEffort")]
        public string? AiModelEffort { get; set; }
    }

    internal sealed class AnswerClarificationModel
    {
        /// <summary>
        /// A valid title has 3 to 15 characters and a valid prompt has 1 to 100. Normalize enforces
        /// the upper limits by truncating, and IsValid checks both ends.
        /// </summary>
        public const int MinTitleLength = 3;
        public const int MaxTitleLength = 15;
        public const int MaxPromptTextLength = 100;

        /// <summary>
        /// Each new instance gets a fresh id of 32 hex digits, because format "N" drops the
        /// hyphens.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Title { get; set; } = string.Empty;
        public string PromptText { get; set; } = string.Empty;

        /// <summary>
        /// Reads the older "Text" key. Because it is skipped when null, data saved after Normalize
        /// no longer carries it.
        /// </summary>
        [JsonPropertyName("Text")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? LegacyText { get; set; }

        public static List<AnswerClarificationModel> CreateDefaults()
        {
            return
            [
                new AnswerClarificationModel
                {
                    // A fixed id keeps the default entry's identity the same across loads.
                    Id = "default-details",
                    Title = "Подробнее",
                    PromptText = "Подробнее"
                }
            ];
        }

        /// <summary>
        /// Fills a blank Id first, then fills any blank Title or PromptText from the trimmed legacy
        /// text, truncates both, and clears the legacy field. Example: Text " Explain more in
        /// detail please " with no Title trims to 29 characters; Title becomes "Explain more in"
        /// (the first 15), and PromptText keeps all 29.
        /// </summary>
        public void Normalize()
        {
            if (string.IsNullOrWhiteSpace(Id))
            {
                Id = Guid.NewGuid().ToString("N");
            }

            var legacyText = (LegacyText ?? string.Empty).Trim();
            Title = NormalizeTitle(Title, legacyText);
            PromptText = NormalizePromptText(PromptText, legacyText);
            LegacyText = null;
        }

        public bool IsValid()
        {
            // After Normalize, only a title shorter than 3 characters or an empty prompt can fail,
            // so a title of "Ok" is invalid. Before Normalize, untrimmed or overlong values also
            // fail.
            return Title.Length is >= MinTitleLength and <= MaxTitleLength
                && PromptText.Length > 0
                && PromptText.Length <= MaxPromptTextLength;
        }

        private static string NormalizeTitle(string? title, string legacyText)
        {
            var normalized = (title ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                // A blank title falls back to legacy text, which is already trimmed and may itself
                // be empty.
                normalized = legacyText;
            }

            // Values over the limit keep only their first MaxTitleLength characters; shorter
            // values come back as they are.
            return normalized.Length <= MaxTitleLength
                ? normalized
                : normalized[..MaxTitleLength];
        }

        private static string NormalizePromptText(string? promptText, string legacyText)
        {
            var normalized = (promptText ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                normalized = legacyText;
            }

            // Prompts are cut the same way, to their first 100 characters.
            return normalized.Length <= MaxPromptTextLength
                ? normalized
                : normalized[..MaxPromptTextLength];
        }
    }

    internal sealed class PromptTemplateModel
    {
        /// <summary>
        /// Parameterless constructor for JSON deserialization, which uses it when a type has
        /// several public constructors.
        /// </summary>
        public PromptTemplateModel()
        {
        }

        public PromptTemplateModel(string name, string description)
        {
            Name = name;
            Description = description;
        }

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// The name the template selector shows: Name under the settings window's name for it.
        /// </summary>
        [JsonIgnore]
        public string SelectorName { get => Name; set => Name = value; }

        [JsonPropertyName("description")]
        public string Description { get; set; } = string.Empty;
    }

    internal sealed class AudioDeviceOption
    {
        /// <summary>
        /// Init-only, so an option cannot change once it is built.
        /// </summary>
        public string Id { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
    }

    internal sealed class AiModelDto
    {
        public string TechnicalName { get; set; } = string.Empty;
        public string HumanName { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public int MaxTemplateSize { get; set; }
        public string ThinkingLevel { get; set; } = string.Empty;
        public long? ResponseTimeMs { get; set; }
    }

    internal sealed class AiResponseModeOptionDto
    {
        public AiResponseMode Mode { get; set; }
        public string TechnicalName { get; set; } = string.Empty;
        public int MaxTemplateSize { get; set; }
        public string ThinkingLevel { get; set; } = string.Empty;
    }

    internal sealed class AiResponseModeOptionsDto
    {
        /// <summary>
        /// Standard and shot model options are listed separately, and both lists start empty.
        /// </summary>
        public List<AiResponseModeOptionDto> StandardModels { get; set; } = [];
        public List<AiResponseModeOptionDto> ShotModels { get; set; } = [];
    }

    internal sealed class UserSubscriptionResponse
    {
        public SubscriptionType SubscriptionType { get; set; }
        public DateTime EndDate { get; set; }
    }

    internal sealed record SessionHistoryStatisticsResponse
    {
        /// <summary>
        /// Null when the reply has no statistics key.
        /// </summary>
        [JsonPropertyName("statistics")]
        public SessionHistoryStatistics? Statistics { get; init; }
    }
}
