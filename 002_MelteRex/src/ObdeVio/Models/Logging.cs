/*
 * IPC command with the name "log" that carries a message and an event log entry type.
 * LoggingTraceListener builds these and sends them through IPC.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;

namespace ObdeVio.Models;

public class Logging : IpcCommand
{
    [JsonPropertyName("command")]
    public override string Command => "log";

    [JsonPropertyName("params")]
    public Params Parameters { get; set; } = new();
    
    public class Params
    {
        [JsonPropertyName("message")]
        public string Message { get; set; }
        
        /// <summary>
        /// Without a converter, System.Text.Json writes this enum as its number.
        /// </summary>
        [JsonPropertyName("type")]
        public EventLogEntryType Type { get; set; }
    }

    public Logging(string message, EventLogEntryType type)
    {
        Parameters.Message = message;
        Parameters.Type = type;
    }
}
