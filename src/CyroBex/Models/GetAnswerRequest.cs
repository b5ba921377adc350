/*
 * Request body carrying only chat history. ChatMessageHistoryItem is the role-and-text pair also
 * used by the screenshot request, and the list starts empty rather than null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CyroBex.Models;

public class GetAnswerRequest
{
    [JsonPropertyName("history")]
    public List<ChatMessageHistoryItem> History { get; set; } = new();
}

public class ChatMessageHistoryItem
{
    [JsonPropertyName("role")]
    public ChatRole Role { get; set; }
    [JsonPropertyName("text")]
    public string Text { get; set; } = string.Empty;
}
