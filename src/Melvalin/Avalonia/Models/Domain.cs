/*
 * Single-member enum, serialized to JSON as its name rather than 0.
 */
using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    enum Domain { VELBEDEX }
}
