/*
 * Receives the "path_folder" JSON field as PathFolder, which defaults to an empty string.
 */
using System.Text.Json.Serialization;

namespace ObdeVio.Models;

public class DiagnosticsResult
{
    [JsonPropertyName("path_folder")]
    public string PathFolder { get; set; } = "";
}
