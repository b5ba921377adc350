/*
 * Request body asking for an answer from a screenshot: the chat history plus the image as a Base64
 * string, both non-null by default.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CyroBex.Models;

public class GetAnswerByScreenshotRequest
{
    [JsonPropertyName("history")]
    public List<ChatMessageHistoryItem> History { get; set; } = new();
    [JsonPropertyName("imageBase64")]
    public string ImageBase64 { get; set; } = string.Empty;
}
