/*
 * Holds one crash record whose properties map to fixed camelCase JSON names. The string fields
 * start empty rather than null, so they serialize as "" when unset.
 */
using System;
using System.Text.Json.Serialization;

namespace MidaLor
{
    public class CrashReport
    {
        [JsonPropertyName("timestamp")]
        public DateTime Timestamp { get; set; }

        [JsonPropertyName("errorMessage")]
        public string ErrorMessage { get; set; } = string.Empty;

        [JsonPropertyName("stackTrace")]
        public string StackTrace { get; set; } = string.Empty;

        [JsonPropertyName("version")]
        public string Version { get; set; } = string.Empty;
    }
}
