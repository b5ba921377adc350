using CyroBex.Services;
using CyroBex.WebSocket;

namespace CyroBex.Handlers
{
    public class StartRecordResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// Итог переключения записи: новое состояние и сервисы, которые вызывающий хранит до следующего переключения.
    /// </summary>
    public class ToggleRecordingResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public bool IsRecording { get; set; }
        public string RecordButtonText { get; set; } = string.Empty;
        public RecordingService? RecordingService { get; set; }
        public WebSocketClient? WebSocketClient { get; set; }
    }
}
