/*
 * Two model versions, each written to JSON as its member name.
 */
using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    enum MultilLangModelVersion
    {
        WHISPER_TURBO,
        WHISPER_LARGE
    }
}
