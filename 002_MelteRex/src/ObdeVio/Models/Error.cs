using System.Text.Json.Serialization;

namespace ObdeVio.Models;

/// <summary>
/// Error part of a service reply; Message carries a code name such as INVALID_PASSWORD.
/// </summary>
public class Error
{
    [JsonPropertyName("code")]
    public int Code { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
}
