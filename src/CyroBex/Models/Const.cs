/*
 * Compile-time constants for the version, UI defaults, server endpoints and capture settings;
 * being const, their values are built into callers, so changes need a rebuild.
 */
using System.Text.Json;

namespace CyroBex.Models
{
    public static class Const
    {
        // Application
        public const string VERSION = "1.0.1";

        // UI
        public const double CompactModeThresholdWidth = 670;
        public const double DefaultWindowOpacity = 1.0;
        public const double DefaultChatFontSize = 14.0;
        public const bool EnableCaptureProtectionOnStartup = true;

        // Server
        public const string ApiBaseUrl = "https://api.assistant.example";
        public const string FrontendBaseUrl = "https://assistant.example";
        /// <summary>
        /// Repeats FrontendBaseUrl with /register appended instead of composing it, so both must be
        /// edited together.
        /// </summary>
        public const string RegisterUrl = "https://assistant.example/register";
        /// <summary>
        /// Both streaming endpoints use wss on the API host and differ only by path.
        /// </summary>
        public const string WebSocketServerUri = "wss://api.assistant.example/stt";
        public const string AnswerWebSocketServerUri = "wss://api.assistant.example/answer";

        // Configuration
        public const int ScreenshotMonitorIndex = 0;

        // UI
        public const bool ShowInputAboveAnswerButton = false;
    }
}
