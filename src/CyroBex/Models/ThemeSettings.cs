using System.Text.Json.Serialization;

namespace CyroBex.Models
{
    /// <summary>
    /// Содержимое Themes/ThemeSettings.json: цвета светлой и тёмной темы.
    /// </summary>
    public class ThemeSettings
    {
        /// <summary>
        /// Light and Dark have no initialiser and stay null when the file lacks that section.
        /// </summary>
        [JsonPropertyName("light")]
        public ThemeColors Light { get; set; }
        [JsonPropertyName("dark")]
        public ThemeColors Dark { get; set; }
    }

    /// <summary>
    /// These properties have no JsonPropertyName, so their JSON keys are the C# names unless the
    /// serializer options map them.
    /// </summary>
    public class ThemeColors
    {
        public string WindowBackground { get; set; }
        public string BorderColor { get; set; }
        public string TextForeground { get; set; }
        public string SecondaryTextForeground { get; set; }
        public string TitleBarBackground { get; set; }
        public string RecordButtonStartBackground { get; set; }
        public string RecordButtonStopBackground { get; set; }
    }
}
