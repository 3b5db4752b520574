/*
 * Declares the app command payload, which pairs a type string from these constants with an app id,
 * and its CommandMessage wrapper, which is named "UICommandApp" after the class.
 */
using System.Text.Json.Serialization;

namespace RenbeRel.Models
{
    public class UICommandApp
    {
        public const string LAUNCH = "launch";
        public const string DISCONNECT = "disconnect";
        public const string CONNECT = "connect";
        /// <summary>
        /// Type values are sent as these exact strings, spaces included, so changing a constant
        /// changes the value on the wire.
        /// </summary>
        public const string MPA_DISABLE = "disable application access";
        public const string MPA_ENABLE="enable application access";
        public const string MPA_APP_EXTEND_SESSION="extend mpa app session";

        [JsonPropertyName("type")]
        public string Type { get; set; }
        /// <summary>
        /// This id sits inside params, apart from any id of the enclosing message.
        /// </summary>
        [JsonPropertyName("id")]
        public string Id { get; set; }

        public UICommandApp() { }

        public UICommandApp(string type, string id) {
            Type = type;
            Id = id;
        }
    }

    public class UICommandAppMessage : CommandMessage<UICommandApp>
    {
        [JsonPropertyName("command")]
        public override string Command { get; set; } = typeof(UICommandApp).Name;

        public UICommandAppMessage() { }

        public UICommandAppMessage(UICommandApp uiCommand)
        {
            Params = uiCommand;
        }
    }
}
