/*
 * Defines the login, logout and tunnel command payloads and wraps each in a CommandMessage whose
 * command name is the payload's class name, such as UICommandLogin. The wrapping constructor puts
 * the payload into Params. The parameterless constructors give System.Text.Json a way to create
 * instances when it reads a message.
 */
using System.Text.Json.Serialization;

namespace RenbeRel.Models
{
    public class UICommandLogin
    {
        public UICommandLogin() { }

        public UICommandLogin(string token)
        {
            Token = token;
        }

        /// <summary>
        /// Token has no JsonPropertyName, so it is written under its C# name, Token, unless the
        /// serializer options change property naming.
        /// </summary>
        public string Token { get; set; }
    }

    public class UICommandLoginMessage : CommandMessage<UICommandLogin>
    {
        [JsonPropertyName("command")]
        public override string Command { get; set; } = typeof(UICommandLogin).Name;

        public UICommandLoginMessage() { }

        public UICommandLoginMessage(UICommandLogin uiCommand)
        {
            Params = uiCommand;
        }
    }

    public class UICommandLogout
    {
        public UICommandLogout() { }

        public UICommandLogout(string password)
        {
            Password = password;
        }

        [JsonPropertyName("password")]
        public string Password { get; set; }
    }

    public class UICommandLogoutMessage : CommandMessage<UICommandLogout>
    {
        [JsonPropertyName("command")]
        public override string Command { get; set; } = typeof(UICommandLogout).Name;

        public UICommandLogoutMessage() { }

        public UICommandLogoutMessage(UICommandLogout uiCommand)
        {
            Params = uiCommand;
        }
    }

    /// <summary>
    /// Tunnel command payload: Type is pause, disable, enable or pause_cancel from the UI, and
    /// failover or response_sent inside the service.
    /// </summary>
    public class UICommandTunnel
    {
        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("password")]
        public string Password { get; set; }
    }

    public class UICommandTunnelMessage : CommandMessage<UICommandTunnel>
    {
        /// <summary>
        /// The command name sent here is "UICommandTunnel".
        /// </summary>
        [JsonPropertyName("command")]
        public override string Command { get; set; } = typeof(UICommandTunnel).Name;

        public UICommandTunnelMessage() { }

        public UICommandTunnelMessage(UICommandTunnel uiCommand)
        {
            Params = uiCommand;
        }
    }
}
