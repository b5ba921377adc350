/*
 * Request kinds, sent and read in JSON as member names.
 */
using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    enum RequestType
    {
        CONFIG,
        FINISH_MANUAL_RECOGNIZE,
    }
}
