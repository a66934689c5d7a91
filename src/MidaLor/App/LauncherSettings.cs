/*
 * Settings object read and written with System.Text.Json, with each property bound to a fixed
 * camelCase key.
 */
using System.Text.Json.Serialization;

namespace MidaLor
{
    public class LauncherSettings
    {
        [JsonPropertyName("launcherBehavior")]
        public LauncherBehavior LauncherBehavior { get; set; }

        [JsonPropertyName("javaPath")]
        public string JavaPath { get; set; }

        /// <summary>
        /// Initializer values act as defaults, since deserialization keeps them for any key missing
        /// from the JSON.
        /// </summary>
        [JsonPropertyName("maximumRamMb")]
        public int MaximumRamMb { get; set; } = 4096;

        [JsonPropertyName("modpackUrl")]
        public string ModpackUrl { get; set; } = "https://modpack-server.example/MainServerFile.zip";

        [JsonPropertyName("updateServerUrl")]
        public string UpdateServerUrl { get; set; } = "https://modpack-server.example/launcher";
    }
}
