/*
 * Carries a "pub" string and the names of a write pipe and a read pipe as JSON.
 */
using System.Text.Json.Serialization;

namespace ObdeVio.Models;

public class PipeCommand
{
    private PipeInfo _info;

    [JsonPropertyName("pub")]
    public string Pub { get; set; }

    [JsonPropertyName("pipe_info")]
    public PipeInfo Info
    {
        get => _info;
        set => _info = value;
    }

    /// <summary>
    /// The constructor creates PipeInfo so Info is not null after construction; deserialization or
    /// the setter can replace it.
    /// </summary>
    public PipeCommand()
    {
        _info = new PipeInfo();
    }

    public class PipeInfo
    {
        [JsonPropertyName("write")]
        public string WritePipe { get; set; }

        [JsonPropertyName("read")]
        public string ReadPipe { get; set; }
    }
}
