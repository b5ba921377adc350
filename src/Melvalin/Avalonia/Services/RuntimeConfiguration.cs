using System.Reflection;
using System.Text.Json;
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// The settings the running program works with. Each property's name is its key in the config
/// file; a key that is missing or unreadable leaves the default below.
/// </summary>
internal sealed class RuntimeConfiguration
{
    public const int MaxAnswerClarifications = 5;
    private const string AnswerClarificationsKey = "AnswerClarifications";

    public string ApiWithUserData { get; set; } = string.Empty;
    public int HttpClientTimeoutSeconds { get; set; } = 180;
    public DeveloperMode DeveloperMode { get; set; } = DeveloperMode.OFF;
    public string DeveloperModeLlmAdapterUrl { get; set; } = "http://localhost:8090";

    public SttModel SttModel { get; set; } = SttModel.MULTI_LANG_STREAM;
    public MultilLangModelMode MultiLangModelMode { get; set; } = MultilLangModelMode.BY_SILENCE;
    public int MultiLangManualMaxRecordTimeSec { get; set; } = 60;
    public RecognizeMode RecognizeMode { get; set; } = RecognizeMode.AUTO;
    public AudioSourceType AudioSourceType { get; set; } = AudioSourceType.SPEAKER_AND_MICROPHONE;
    public string MicrophoneSource { get; set; } = string.Empty;
    public string MicrophoneSourceName { get; set; } = string.Empty;
    public string SpeakerSource { get; set; } = string.Empty;
    public string SpeakerSourceName { get; set; } = string.Empty;
    public bool SpeakerPriorityWhenBothVoices { get; set; }
    public int InterviewMicrophoneThreshold { get; set; } = 500;
    public bool LogSessionToWav { get; set; }
    public bool SaveAudioSessions { get; set; }
    public bool SaveRequestHistory { get; set; }

    public AiResponseMode AiResponseMode { get; set; } = AiResponseMode.FAST;
    public string AiModel { get; set; } = "CHAT_GPT_AUTO";
    public string AiModelEffort { get; set; } = "low";
    public string ShotAiModel { get; set; } = "GPT_5_4";
    public string ShotAiModelEffort { get; set; } = "none";
    public bool AdvisorEnabled { get; set; }
    public AssistantResponseMode AdvisorMode { get; set; } = AssistantResponseMode.ON_REQUEST;

    public bool UseCustomApiKey { get; set; }
    public CustomApiProvider CustomApiProvider { get; set; } = CustomApiProvider.OpenAI;
    public CustomApiExecutionMode CustomApiExecutionMode { get; set; } = CustomApiExecutionMode.ViaServer;
    public string CustomApiKey { get; set; } = string.Empty;
    public string CustomAiModelName { get; set; } = string.Empty;
    public string CustomAiModelEffort { get; set; } = string.Empty;
    public string CustomProxySettings { get; set; } = string.Empty;

    public List<TemplateModel> Templates { get; set; } = [];
    public int SelectedAssistantTemplateIndex { get; set; }
    public List<ShotTemplateModel> ShotTemplates { get; set; } = [];
    /// <summary>
    /// Starts at -1, which is no valid list index, while the assistant index starts at 0.
    /// </summary>
    public int SelectedShotTemplateIndex { get; set; } = -1;
    public List<ReviewCodeTemplateModel> ReviewCodeTemplateModels { get; set; } = [];
    public int SelectedReviewCodeTemplateIndex { get; set; } = -1;

    public int FontSize { get; set; } = MainVisualSettingsStore.DefaultFontSize;
    public string FontFamily { get; set; } = string.Empty;
    public int CodeColorTheme { get; set; }
    public ChatDisplayDirection ChatDisplayDirection { get; set; } = ChatDisplayDirection.FROM_DOWN;
    public ChatMessagePosition ChatMessagePosition { get; set; }
    public bool AutoScrollToEnd { get; set; }
    public double ScreenCenterRatio { get; set; } = 0.5;
    public bool ShowAudioEqualizer { get; set; }
    public bool ShowCpuUsage { get; set; }
    /// <summary>
    /// Load always replaces this list through LoadAnswerClarifications, so this default applies
    /// only to instances not built by Load.
    /// </summary>
    public List<AnswerClarificationModel> AnswerClarifications { get; set; } = AnswerClarificationModel.CreateDefaults();
    /// <summary>
    /// Load reads this from the key AnswerClarificationsOpacity, which differs from the property
    /// name, and clamps it to 0.05–1.0.
    /// </summary>
    public double AnswerClarificationOpacity { get; set; } = 0.5;

    public string VoiceMessageBackgroundColor { get; set; } = "#3A3226";
    public string VoiceMessageTextColor { get; set; } = "#FFC993";
    public bool VoiceMessageBackgroundEnabled { get; set; } = true;
    public string MicrophoneVoiceMessageBackgroundColor { get; set; } = "#4A3A22";
    public string MicrophoneVoiceMessageTextColor { get; set; } = "#FFC993";
    public bool MicrophoneVoiceMessageBackgroundEnabled { get; set; } = true;
    public string AiResponseBackgroundColor { get; set; } = "#1E1F22";
    public string AiResponseTextColor { get; set; } = "#E6E6E6";
    public bool AiResponseBackgroundEnabled { get; set; } = true;
    public string TranslationMessageBackgroundColor { get; set; } = "#1F3A30";
    public string TranslationMessageTextColor { get; set; } = "#8CFFD1";
    public bool TranslationMessageBackgroundEnabled { get; set; } = true;
    public string SystemMessageBackgroundColor { get; set; } = "#5A2424";
    public string SystemMessageTextColor { get; set; } = "#9DEEE0";
    public bool SystemMessageBackgroundEnabled { get; set; } = true;

    /// <summary>
    /// Reads every property from the key of the same name.
    /// </summary>
    public static RuntimeConfiguration Load(JsonConfigStore store)
    {
        // A new instance starts with every default. The loop touches only keys present in the
        // store and passes the current default as the fallback.
        var config = new RuntimeConfiguration();
        foreach (PropertyInfo property in typeof(RuntimeConfiguration).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Read-only properties are skipped. Each present key is read as the property's own
            // type.
            if (property.CanWrite && store.Contains(property.Name))
                property.SetValue(config, store.Get(property.Name, property.GetValue(config), property.PropertyType));
        }

        // These two overwrite what the loop set. The list is normalized and filtered. Opacity
        // comes from the plural-named key, so any value stored under AnswerClarificationOpacity is
        // always replaced.
        config.AnswerClarifications = LoadAnswerClarifications(store);
        config.AnswerClarificationOpacity = ClampAnswerClarificationOpacity(
            store.GetDouble("AnswerClarificationsOpacity", config.AnswerClarificationOpacity));
        return config;
    }

    /// <summary>
    /// A missing list gives the defaults; entries are normalized and invalid ones dropped.
    /// </summary>
    public static List<AnswerClarificationModel> LoadAnswerClarifications(JsonConfigStore store)
    {
        // Only an absent key restores the defaults. A present but empty list stays empty.
        if (!store.Contains(AnswerClarificationsKey))
            return AnswerClarificationModel.CreateDefaults();

        var clarifications = store.GetList<AnswerClarificationModel>(AnswerClarificationsKey);
        // Normalize runs before IsValid, so validity is judged on the normalized entry.
        clarifications.ForEach(x => x.Normalize());
        return clarifications.Where(x => x.IsValid()).ToList();
    }

    /// <summary>
    /// For example, 0 gives 0.05 and 1.4 gives 1.0, so the clarifications never become fully
    /// transparent.
    /// </summary>
    public static double ClampAnswerClarificationOpacity(double opacity) => Math.Clamp(opacity, 0.05, 1.0);

    /// <summary>
    /// "left", "CENTER" and the like become "Left", "Center" or "Right"; anything else is "Center".
    /// </summary>
    public static string NormalizeAnswerClarificationsPlacement(string? placement)
    {
        foreach (var value in new[] { "Left", "Center", "Right" })
        {
            // A null placement stays null after ?.Trim and matches nothing, so null, blank and
            // unknown values all give Center.
            if (string.Equals(placement?.Trim(), value, StringComparison.OrdinalIgnoreCase))
                return value;
        }

        return "Center";
    }

    /// <summary>
    /// Model and effort are replaced as pairs for both the standard and the shot settings, so each
    /// pair always comes from one option.
    /// </summary>
    public void SetAiResponseMode(AiResponseMode mode, AiResponseModeOptionDto standardOption, AiResponseModeOptionDto shotOption)
    {
        AiResponseMode = mode;
        AiModel = standardOption.TechnicalName;
        AiModelEffort = standardOption.ThinkingLevel;
        ShotAiModel = shotOption.TechnicalName;
        ShotAiModelEffort = shotOption.ThinkingLevel;
    }

    /// <summary>
    /// A copy that records the microphone, for the second recognition stream.
    /// </summary>
    public RuntimeConfiguration CreateSecondaryMicrophoneConfig()
    {
        // MemberwiseClone is shallow. Templates, AnswerClarifications and the other lists are
        // shared with the original, so editing them through the copy changes both.
        var copy = (RuntimeConfiguration)MemberwiseClone();
        copy.AudioSourceType = AudioSourceType.MICROPHONE;
        return copy;
    }
}
