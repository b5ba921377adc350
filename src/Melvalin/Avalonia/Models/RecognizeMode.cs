/*
 * Automatic or manual recognition setting, stored in JSON by member name.
 */
using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    enum RecognizeMode { AUTO, MANUAL }
}
