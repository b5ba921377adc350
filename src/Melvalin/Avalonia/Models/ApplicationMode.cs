using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models
{
    /// <summary>
    /// CANDIDATE is the ordinary mode; INTERVIEWER always records the microphone.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    enum ApplicationMode
    {
        CANDIDATE,
        INTERVIEWER
    }
}
