using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    enum AudioSourceType
    {
        MICROPHONE,
        SPEAKER,
        SPEAKER_AND_MICROPHONE
    }
}
