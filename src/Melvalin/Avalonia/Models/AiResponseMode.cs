using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models
{
    /// <summary>
    /// Serialised by member name, so renaming FAST or SMART changes the JSON value.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    enum AiResponseMode
    {
        FAST,
        SMART
    }
}
