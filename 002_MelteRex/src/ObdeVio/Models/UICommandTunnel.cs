using System.Text.Json.Serialization;

namespace ObdeVio.Models;

/// <summary>
/// Tunnel payload (pause, disable, enable, pause_cancel) with the password the profile may require;
/// it is wrapped in UICommandTunnelMessage to be sent.
/// </summary>
public class UICommandTunnel
{
    public UICommandTunnel(string type, string password)
    {
        Type = type;
        Password = password;
    }

    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("password")]
    public string Password { get; set; }
}
