using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models
{
    /// <summary>
    /// ON_REQUEST asks the advisor only when the user does; CONTINUOUS after every finished candidate phrase.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    enum AssistantResponseMode
    {
        ON_REQUEST,
        CONTINUOUS
    }
}
