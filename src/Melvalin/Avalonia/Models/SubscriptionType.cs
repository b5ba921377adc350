/*
 * Subscription kinds, read and written in JSON by member name.
 */
using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    enum SubscriptionType { MULTI_LANG, COMPLEX }
}
