/*
 * System message kinds: general severities, then specific notices, stored in JSON by name, with
 * Default as zero.
 */
using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    enum SystemMessageType
    {
        Default,
        Success,
        Info,
        Warning,
        Error,
        ContextCleared,
        SessionLink,
        KnowledgeStatus,
        MultiShotStarted,
        MultiShotStatus
    }
}
