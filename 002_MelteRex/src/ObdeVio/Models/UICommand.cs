/*
 * Wraps each UI command payload in a CommandMessage of its type and sets Params in the
 * constructor. The command name is the payload type's name, taken with typeof, so renaming a
 * payload class changes the text that is sent.
 */
using ObdeVio.Common;
using System.Text.Json.Serialization;

namespace ObdeVio.Models;

public class UICommandLogin
{
    /// <summary>
    /// Token has no JsonPropertyName, so default naming writes it as "Token".
    /// </summary>
    public UICommandLogin(string token)
    {
        Token = token;
    }

    public string Token { get; set; }
}

public class UICommandLoginMessage : CommandMessage<UICommandLogin>
{
    [JsonPropertyName("command")]
    public override string Command { get; } = typeof(UICommandLogin).Name;

    public UICommandLoginMessage(UICommandLogin uiCommand)
    {
        Params = uiCommand;
    }
}

public class UICommandLogout
{
    public UICommandLogout(string password)
    {
        Password = password;
    }

    /// <summary>
    /// Serialized as "password", unlike Token, which has no renaming attribute.
    /// </summary>
    [JsonPropertyName("password")]
    public string Password { get; set; }
}

public class UICommandLogoutMessage : CommandMessage<UICommandLogout>
{
    [JsonPropertyName("command")]
    public override string Command { get; } = typeof(UICommandLogout).Name;

    public UICommandLogoutMessage(UICommandLogout uiCommand)
    {
        Params = uiCommand;
    }
}

public class UICommandTunnelMessage : CommandMessage<UICommandTunnel>
{
    /// <summary>
    /// Evaluates to "UICommandTunnel", the name of the payload type.
    /// </summary>
    [JsonPropertyName("command")]
    public override string Command { get; } = typeof(UICommandTunnel).Name;

    public UICommandTunnelMessage(UICommandTunnel uiCommand)
    {
        Params = uiCommand;
    }
}
