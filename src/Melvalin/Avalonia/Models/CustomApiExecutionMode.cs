/*
 * Custom API execution modes, read and written in JSON as names.
 */
using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    enum CustomApiExecutionMode
    {
        ViaServer,
        ViaProxy,
        Direct
    }
}
