/*
 * Short or long template answer, serialized to JSON as its name.
 */
using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    enum TemplateAnswerType { SHORT, LONG  }
}
