using System.Text.Json.Serialization;

namespace CyroBex.Models
{
    /// <summary>
    /// Конфигурация пользователя, хранимая на сервере (/api/user-config).
    /// </summary>
    public class UserConfig
    {
        /// <summary>
        /// Every field is nullable so a value missing from the server's JSON stays null and can be
        /// told apart from false, zero or empty.
        /// </summary>
        [JsonPropertyName("audioSourceType")]
        public string? AudioSourceType { get; set; }
        [JsonPropertyName("speakerDeviceName")]
        public string? SpeakerDeviceName { get; set; }
        [JsonPropertyName("microphoneDeviceName")]
        public string? MicrophoneDeviceName { get; set; }
        [JsonPropertyName("theme")]
        public string? Theme { get; set; }
        [JsonPropertyName("lastIgnoredVersion")]
        public string? LastIgnoredVersion { get; set; }
        [JsonPropertyName("messageHistorySize")]
        public int? MessageHistorySize { get; set; }
        [JsonPropertyName("firstRun")]
        public bool? FirstRun { get; set; }
        /// <summary>
        /// Size is stored as double and position as whole numbers.
        /// </summary>
        [JsonPropertyName("windowWidth")]
        public double? WindowWidth { get; set; }
        [JsonPropertyName("windowHeight")]
        public double? WindowHeight { get; set; }
        [JsonPropertyName("windowX")]
        public int? WindowX { get; set; }
        [JsonPropertyName("windowY")]
        public int? WindowY { get; set; }
        [JsonPropertyName("preventFocus")]
        public bool? PreventFocus { get; set; }
        [JsonPropertyName("showInTaskbar")]
        public bool? ShowInTaskbar { get; set; }
        [JsonPropertyName("alwaysOnTop")]
        public bool? AlwaysOnTop { get; set; }
        [JsonPropertyName("selectedPromptId")]
        public long? SelectedPromptId { get; set; }
        [JsonPropertyName("chatFontSize")]
        public double? ChatFontSize { get; set; }
        /// <summary>
        /// Each entry's key gesture goes through KeyGestureJsonConverter and is stored as text such
        /// as "Alt+E".
        /// </summary>
        [JsonPropertyName("hotkeys")]
        public List<HotkeyAction>? Hotkeys { get; set; }
        /// <summary>
        /// Nested object; null when the config has no "stt" section.
        /// </summary>
        [JsonPropertyName("stt")]
        public SttConfig? Stt { get; set; }
    }

    /// <summary>
    /// Настройки распознавания речи.
    /// </summary>
    public class SttConfig
    {
        [JsonPropertyName("sttModel")]
        public string? SttModel { get; set; }
        [JsonPropertyName("multiLangModelMode")]
        public string? MultiLangModelMode { get; set; }
        [JsonPropertyName("multiLangModelPeriodSec")]
        public int? MultiLangModelPeriodSec { get; set; }
    }
}
