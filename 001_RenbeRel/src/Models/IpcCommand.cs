using System.Text.Json.Serialization;

namespace RenbeRel.Models
{
    /// <summary>
    /// Base for every JSON command exchanged with the UI; each subclass fixes the "command" name.
    /// </summary>
    public abstract class IpcCommand
    {
        [JsonPropertyName("command")]
        public abstract string Command { get; set; }

        /// <summary>
        /// Each command sent to service has an UID.
        /// Service will include the UID back in its response. With that UID we are able to map a response to a command.
        /// </summary>
        [JsonPropertyName("id")]
        public string Id { get; set; }

        /// <summary>
        /// When set to true, the ipc command sent will not be logged in the service logs.
        /// This is to prevent unecessary logging of frequent commands such as tunnel STATS.
        /// </summary>
        public bool SuppressLogMessage { get; set; } = false;
    }
}
