/*
 * Model choices, written to JSON as RU, MULTI_LANG or MULTI_LANG_STREAM.
 */
using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    enum SttModel { RU, MULTI_LANG, MULTI_LANG_STREAM }
}
