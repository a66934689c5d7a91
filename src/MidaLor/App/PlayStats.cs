/*
 * Holds launch count, total play minutes, modpack version and two optional timestamps as JSON
 * properties with fixed camelCase names.
 */
using System;
using System.Text.Json.Serialization;

namespace MidaLor
{
    public class PlayStats
    {
        [JsonPropertyName("launchCount")]
        public int LaunchCount { get; set; }

        [JsonPropertyName("totalPlayTimeMinutes")]
        public int TotalPlayTimeMinutes { get; set; }

        [JsonPropertyName("modpackVersion")]
        public string? ModpackVersion { get; set; }

        [JsonPropertyName("lastLaunchDate")]
        public DateTime? LastLaunchDate { get; set; }

        /// <summary>
        /// Null when unset; System.Text.Json writes null for it by default rather than leaving it
        /// out.
        /// </summary>
        [JsonPropertyName("currentSessionStart")]
        public DateTime? CurrentSessionStart { get; set; }
    }
}
