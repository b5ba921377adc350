using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Input;

namespace CyroBex.Models
{
    /// <summary>
    /// Действие горячей клавиши; жест хранится в конфиге строкой вида "Alt+E".
    /// </summary>
    public class HotkeyAction
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;
        [JsonPropertyName("displayName")]
        public string DisplayName { get; set; } = string.Empty;
        [JsonPropertyName("category")]
        public string? Category { get; set; }
        [JsonPropertyName("gesture")]
        [JsonConverter(typeof(KeyGestureJsonConverter))]
        public KeyGesture? Gesture { get; set; }
        [JsonPropertyName("mouseGesture")]
        public string? MouseGesture { get; set; }

        /// <summary>
        /// Not serialised: derived from Gesture, or MouseGesture when there is no key gesture, and
        /// empty when neither is set.
        /// </summary>
        [JsonIgnore]
        public string DisplayGesture => Gesture?.ToString() ?? MouseGesture ?? string.Empty;
    }

    public class KeyGestureJsonConverter : JsonConverter<KeyGesture>
    {
        public override KeyGesture? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A JSON null reads as a null string here.
            var text = reader.GetString();
            // Blank or missing text means no gesture and never reaches KeyGesture.Parse.
            return string.IsNullOrWhiteSpace(text) ? null : KeyGesture.Parse(text);
        }

        /// <summary>
        /// Writes the ToString form, which Read parses back, so a saved gesture round-trips.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, KeyGesture value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString());
    }
}
