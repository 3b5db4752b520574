/*
 * IPC command with the name "ready" that carries a pub value nested under params.info.
 */
using System.Text.Json.Serialization;

namespace ObdeVio.Models;

public class Ready : IpcCommand
{
    [JsonPropertyName("command")]
    public override string Command => "ready";

    [JsonPropertyName("params")]
    public Params parameters { get; } = new Params();

    public class Params
    {
        [JsonPropertyName("info")]
        public Info Info { get; } = new Info();
    }

    public class Info
    {
        [JsonPropertyName("pub")]
        public string Pub { get; set; }
    }
}
