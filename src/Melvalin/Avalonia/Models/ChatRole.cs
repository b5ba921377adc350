/*
 * Chat roles, written to JSON as names; SYSTEM has underlying value -1.
 */
using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    enum ChatRole { SYSTEM = -1, ASSISTANT = 0, INTERVIEWER = 1, CANDIDATE = 2, TRANSLATE = 3 }
}
