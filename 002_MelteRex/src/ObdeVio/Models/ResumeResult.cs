/*
 * Receives the JSON "result" field as a string that defaults to empty.
 */
using System.Text.Json.Serialization;

namespace ObdeVio.Models;

public class ResumeResult
{
    [JsonPropertyName("result")]
    public string Result { get; set; } = "";
}
