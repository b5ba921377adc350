/*
 * Developer mode choices, including the combined LLM_STT, stored in JSON by name.
 */
using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    enum DeveloperMode
    {
        OFF,
        LLM,
        STT,
        LLM_STT,
    }
}
