using System.Text.Json.Serialization;

namespace CyroBex.Models
{
    /// <summary>
    /// Элемент списка промптов (/api/prompts/list).
    /// </summary>
    public class PromptSummary
    {
        /// <summary>
        /// A long, matching Prompt.Id.
        /// </summary>
        [JsonPropertyName("id")]
        public long Id { get; set; }
        [JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;
    }

    /// <summary>
    /// Промпт пользователя целиком (/api/prompts).
    /// </summary>
    public class Prompt
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }
        [JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to empty, so a response without content gives an empty string rather than null.
        /// </summary>
        [JsonPropertyName("content")]
        public string Content { get; set; } = string.Empty;
        /// <summary>
        /// Nullable: a missing or null updatedAt stays null instead of becoming DateTime.MinValue.
        /// </summary>
        [JsonPropertyName("updatedAt")]
        public DateTime? UpdatedAt { get; set; }
    }
}
