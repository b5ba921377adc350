/*
 * Maps a client version record from JSON. Every property is nullable, so fields missing from the
 * payload stay null.
 */
using System.Text.Json.Serialization;

namespace CyroBex.Models
{
    public class ClientVersion
    {
        [JsonPropertyName("id")]
        public long? Id { get; set; }
        [JsonPropertyName("versionId")]
        public string? VersionId { get; set; }
        [JsonPropertyName("description")]
        public string? Description { get; set; }
    }
}
