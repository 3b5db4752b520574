/*
 * JSON envelopes for IPC commands and their replies. A command carries typed params, and each
 * response pairs an optional result with an optional Error and an id. Result and error are both
 * nullable, so a reply can carry either one.
 */
using System;
using System.Text.Json.Serialization;

namespace RenbeRel.Models
{
    /// <summary>
    /// Adds a typed params payload to the IpcCommand base; T is the parameter shape for each
    /// command.
    /// </summary>
    public abstract class CommandMessage<T>: IpcCommand
    {
        [JsonPropertyName("params")] public T? Params { get; set; }
    }

    public class Error
    {
        [JsonPropertyName("code")] public Int32 Code { get; set; }
        [JsonPropertyName("name")] public String Name { get; set; } = "";
        [JsonPropertyName("message")] public String Message { get; set; } = "";
        /// <summary>
        /// Trace is bound to the JSON key error, not trace.
        /// </summary>
        [JsonPropertyName("error")] public String Trace { get; set; } = "";
        /// <summary>
        /// BUNDLE_CREATION_FAILED is a numeric value to compare with Code, while the MESSAGE
        /// constants are strings.
        /// </summary>
        public const int BUNDLE_CREATION_FAILED = 500;
        public const string MESSAGE_INVALID_PASSWORD = "INVALID_PASSWORD";
        public const string MESSAGE_PROFILE_NOT_ALLOW = "PROFILE_NOT_ALLOW";
        public const string MESSAGE_BUNDLE_CREATION_FAILED = "BUNDLE_CREATION_FAILED";
    }

    public class CommandResult
    {
        [JsonPropertyName("result")] public String Result { get; set; } = "";
    }

    public class DiagnosticsResult
    {
        [JsonPropertyName("path_folder")] public String PathFolder { get; set; } = "";
    }

    public class PauseResult
    {
        [JsonPropertyName("pause_end_time")] public Int64 PauseEndTime { get; set; }
    }

    public class ResumeResult
    {
        [JsonPropertyName("result")] public String Result { get; set; } = "";
    }

    public class CommandResponse
    {
        [JsonPropertyName("result")] public CommandResult? Result { get; set; }
        [JsonPropertyName("error")] public Error? Error { get; set; }
        [JsonPropertyName("id")]public String? Id { get; set; }
    }

    public class PauseResponse
    {
        [JsonPropertyName("result")] public PauseResult? Result { get; set; }
        [JsonPropertyName("error")] public Error? Error { get; set; }
        /// <summary>
        /// Id starts as an empty string here, while CommandResponse leaves it null when the key is
        /// absent.
        /// </summary>
        [JsonPropertyName("id")] public String? Id { get; set; } = "";
    }
    
    public class ResumeResponse
    {
        [JsonPropertyName("result")] public ResumeResult? Result { get; set; }
        [JsonPropertyName("error")] public Error? Error { get; set; }
        [JsonPropertyName("id")] public String? Id { get; set; } = "";
    }

    public class DiagnosticsResponse
    {
        [JsonPropertyName("result")] public DiagnosticsResult? Result { get; set; }
        [JsonPropertyName("error")] public Error? Error { get; set; }
        [JsonPropertyName("id")] public String Id { get; set; } = "";
    }
}
