/*
 * Defines a UI message with a type and extra info, and wraps it in a command envelope whose
 * command name is "message".
 */
using ObdeVio.Models;
using System.Text.Json.Serialization;

namespace MelteRex.Models;

public class UICommandMessage
{
    /// <summary>
    /// Predefined texts for Type; the constructor still accepts any string.
    /// </summary>
    public const string driverLoadFailed = "driver load failed";
    public const string somethingWrong = "some thing went wrong";
    [JsonPropertyName("type")]
    public string Type { get; set; }

    public string AdditionalInfo {get; set; }
    public UICommandMessage(string type, string additionalInfo)
    {
        Type = type;
        AdditionalInfo = additionalInfo;
    }
}

public class UICommandMessageBox : CommandMessage<UICommandMessage>
{
    /// <summary>
    /// Fixed command name; the inherited Params holds the wrapped UICommandMessage.
    /// </summary>
    [JsonPropertyName("command")]
    public override string Command { get; } = "message";

    public UICommandMessageBox(UICommandMessage uiCommand)
    {
        Params = uiCommand;
    }
}
