using System.Text.Json.Serialization;

namespace ObdeVio.Models;

/// <summary>
/// Base for every JSON command sent to the service; each subclass fixes the "command" name.
/// </summary>
public abstract class IpcCommand
{
    [JsonPropertyName("command")]
    public abstract string Command { get; }

    /// <summary>
    /// Each command sent to service has an UID.
    /// Service will include the UID back in its response. With that UID we are able to map a response to a command.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; }

    /// <summary>
    /// When set to true, the ipc command sent will not be logged in the service logs.
    /// This is to prevent unecessary logging of polling-related command such as "get_status".
    /// </summary>
    public bool SuppressLogMessage { get; set; } = false;
}

/// <summary>
/// Envelope for a command sent in protected form: the payload in Data together with its IV.
/// </summary>
public class IpcProtectedCommand
{
    [JsonPropertyName("data")]
    public string Data { get; set; }
    [JsonPropertyName("iv")]
    public string Iv { get; set; }
}
