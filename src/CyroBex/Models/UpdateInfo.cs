using System.Text.Json.Serialization;

namespace CyroBex.Models
{
    /// <summary>
    /// Ответ /api/updates/{version}.
    /// </summary>
    public class UpdateInfo
    {
        [JsonPropertyName("newVersionAvailable")]
        public bool NewVersionAvailable { get; set; }
        /// <summary>
        /// Null when the response leaves out availableVersions.
        /// </summary>
        [JsonPropertyName("availableVersions")]
        public List<ClientVersion>? AvailableVersions { get; set; }
    }
}
