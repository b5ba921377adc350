/*
 * Settings for reaching the speech server. WebSocketClient appends UserId to WebSocketServerUri as
 * a userId query parameter and also sends it in its handshake.
 */
using System.Text.Json.Serialization;

namespace CyroBex.Models
{
    public class AppConfiguration
    {
        public AudioSourceType AudioSourceType { get; set; }
        public bool IsInputVisible => false;
        public string MicrophoneSource { get; set; } = "";
        public string SpeakerSource { get; set; } = "";
        public string WebSocketServerUri { get; set; } = "wss://api.speechhub.example/stt";
        public string UserId { get; set; } = "";
    }
}
