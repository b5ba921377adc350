/*
 * Chat message layouts, stored in JSON by member name rather than number.
 */
using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    enum ChatMessagePosition
    {
        INTERVIEWER_LEFT,
        INTERVIEWER_RIGHT,
        ALL_LEFT
    }
}
