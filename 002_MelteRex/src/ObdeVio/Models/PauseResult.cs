/*
 * Receives the JSON field "pause_end_time" as a long.
 */
using System.Text.Json.Serialization;

namespace ObdeVio.Models;

public class PauseResult
{
    [JsonPropertyName("pause_end_time")]
    public long PauseEndTime { get; set; }
}
