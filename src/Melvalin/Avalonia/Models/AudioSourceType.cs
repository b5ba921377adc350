using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models
{
    /// <summary>
    /// The settings store the source as a number: 0 speaker, 1 microphone, 2 both.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    enum AudioSourceType
    {
        SPEAKER,
        MICROPHONE,
        SPEAKER_AND_MICROPHONE
    }
}
