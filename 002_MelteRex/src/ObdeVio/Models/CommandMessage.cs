/*
 * Generic base for command messages whose payload of type T serializes under the JSON key
 * "params".
 */
using System.Text.Json.Serialization;

namespace ObdeVio.Models
{
    /// <summary>
    /// Represents protocol command
    /// </summary>
    public abstract class CommandMessage<T> : IpcCommand
    {
        [JsonPropertyName("params")]
        public T Params { get; set; }
    }
}
