/*
 * Five translation modes, serialized to JSON as names, not integers.
 */
using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    enum RecognizedTranslationMode { AUTO, AUTO_AND_BUTTON, BUTTON_ONLY, MANUAL, ONLY_TRANSLATION }
}
