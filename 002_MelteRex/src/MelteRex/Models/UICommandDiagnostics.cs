/*
 * Builds a "Diagnostics" IPC command whose params carry a single type string set through the
 * constructor.
 */
using System;
using System.Text.Json.Serialization;
using ObdeVio.Models;
using MelteRex.Models;

namespace MelteRex.Models;

public class UICommandDiagnostics : IpcCommand
{
    /// <summary>
    /// Values meant for Params.Type.
    /// </summary>
    public const string SEND = "send";
    public const string DOWNLOAD = "download";
    public const string ENABLE_LOG_DETAIL = "EnableLogDetail";
    public const string DISABLE_LOG_DETAIL = "DisableLogDetail";
    [JsonPropertyName("command")]
    public override string Command { get; } = "Diagnostics";

    [JsonPropertyName("params")]
    public Params Parameters { get; set; } = new Params();

    public class Params
    {
        [JsonPropertyName("type")]
        public string Type { get; set; }
    }

    public UICommandDiagnostics(string type)
    {
        this.Parameters.Type = type;
    }
}
