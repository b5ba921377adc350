using System.Text.Json.Serialization;
using System.Text.Json;

namespace CyroBex.Models
{
    /// <summary>
    /// Members take the numbers 0 to 3 in declaration order, so reordering them changes any role
    /// stored or sent as a number.
    /// </summary>
    public enum ChatRole
    {
        [JsonPropertyName("user")]
        User,

        [JsonPropertyName("ai")]
        AI,

        [JsonPropertyName("system")]
        System,

        [JsonPropertyName("system_error")]
        SystemError
    }

    /// <summary>
    /// Источник аудио для захвата.
    /// </summary>
    public enum AudioSourceType
    {
        /// <summary>
        /// Звук системы (что слышит пользователь)
        /// </summary>
        SPEAKER,

        /// <summary>
        /// Микрофон (что говорит пользователь)
        /// </summary>
        MICROPHONE
    }
}
