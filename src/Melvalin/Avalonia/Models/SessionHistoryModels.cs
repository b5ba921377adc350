using System.Text.Json;
using System.Text.Json.Serialization;

namespace Melvalin.Avalonia.Models
{
    /// <summary>
    /// Session history as read from the chat history files: days, their sessions, and the lines of
    /// each session.
    /// </summary>
    internal sealed record SessionHistoryDocument(IReadOnlyList<SessionHistoryDay> Days);

    internal sealed record SessionHistoryDay(DateOnly Date, IReadOnlyList<SessionHistorySession> Sessions);

    internal sealed record SessionHistorySession(string Start, string End, IReadOnlyList<SessionHistoryEntry> Entries);

    /// <summary>
    /// A spoken or written line, or a stored screenshot when ScreenshotPath is set.
    /// </summary>
    internal sealed record SessionHistoryEntry(SessionHistorySpeaker Speaker, string Text, string? ScreenshotPath)
    {
        public bool IsScreenshot => !string.IsNullOrWhiteSpace(ScreenshotPath);
    }

    /// <summary>
    /// One session picked from the list: its day, its place within the day and the session.
    /// </summary>
    internal sealed record SessionHistorySessionReference(DateOnly Date, int SessionIndex, SessionHistorySession Session);

    /// <summary>
    /// Statistics the server computed for a history text, kept as the server sent them.
    /// </summary>
    internal sealed record SessionHistoryStatistics
    {
        [JsonExtensionData]
        public Dictionary<string, JsonElement> Values { get; init; } = [];
    }
}
