/*
 * When answers go to Telegram; JSON stores the member name.
 */
using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    enum SendAnswersToTelegramMode
    {
        ALWAYS,
        WHEN_HIDDEN,
    }
}
