using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models
{
    /// <summary>
    /// Written as "Microphone" or "Speaker", so renaming a member changes the JSON.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    enum AudioDeviceKind
    {
        Microphone,
        Speaker
    }
}
