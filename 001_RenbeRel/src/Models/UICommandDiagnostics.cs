using System.Text.Json.Serialization;

namespace RenbeRel.Models
{
    /// <summary>
    /// Diagnostics payload; Type is send, download, EnableLogDetail or DisableLogDetail.
    /// </summary>
    public class UICommandDiagnostics
    {
        [JsonPropertyName("type")]
        public string Type { get; set; }
    }

    /// <summary>
    /// Serializes as {"command":"Diagnostics","params":{"type":...}}, the form the UI sends.
    /// </summary>
    public class UICommandDiagnosticsMessage : CommandMessage<UICommandDiagnostics>
    {
        [JsonPropertyName("command")]
        public override string Command { get; set; } = "Diagnostics";
    }
}
