using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models
{
    /// <summary>
    /// Where new chat messages appear; saved by name.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    enum ChatDisplayDirection
    {
        FROM_DOWN,
        FROM_TOP,
        AUTO
    }
}
