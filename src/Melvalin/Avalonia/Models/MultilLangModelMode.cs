/*
 * Modes for the multi-language model, stored as names, so reordering members keeps existing JSON
 * readable.
 */
using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    enum MultilLangModelMode
    {
        BY_SILENCE,
        BY_PERIOD,
        MANUAL,
        MANUAL_ONE_TIME_ONLY,
        LLM_CAPTION,
        TEXT_ONLY
    }
}
