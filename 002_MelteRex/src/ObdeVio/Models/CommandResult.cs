/*
 * Receives a command reply whose JSON "result" field maps to Result, which defaults to an empty
 * string.
 */
using System.Text.Json.Serialization;

namespace ObdeVio.Models;

public class CommandResult
{
    [JsonPropertyName("result")]
    public string Result { get; set; } = "";
}
