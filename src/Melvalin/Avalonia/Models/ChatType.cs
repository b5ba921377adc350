/*
 * Two chat kinds, each serialized to JSON as its member name.
 */
using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models {
    [JsonConverter(typeof(JsonStringEnumConverter))]
    enum ChatType { WPF, Browser }
}
