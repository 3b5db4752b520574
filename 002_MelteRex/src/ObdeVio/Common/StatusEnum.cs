/*
 * Groups four status enums inside one class. TunnelStatus and SecurityEvent carry EnumMember
 * texts, while UserStatus and NetworkStatus use their plain member names.
 */
namespace ObdeVio.Common
{
    public class StatusEnum
    {
        public enum UserStatus
        {
            Regular,
            NoSignOut
        }

        /// <summary>
        /// These EnumMember texts are the values TunnelStatusConverter hands to EnumHelper for
        /// parsing, and every member has a localized case there.
        /// </summary>
        public enum TunnelStatus
        {
            [System.Runtime.Serialization.EnumMember(Value = "Resolving DNS")]
            ResolveDns,
            [System.Runtime.Serialization.EnumMember(Value = "Trusted Network Check")]
            TrustedNetworkCheck,
            [System.Runtime.Serialization.EnumMember(Value = "Connected")]
            Connected,
            [System.Runtime.Serialization.EnumMember(Value = "Connecting")]
            Connecting,
            [System.Runtime.Serialization.EnumMember(Value = "Paused")]
            Paused,
            [System.Runtime.Serialization.EnumMember(Value = "Disconnected")]
            Disconnected,
            [System.Runtime.Serialization.EnumMember(Value = "Disabled")]
            Disabled,
            [System.Runtime.Serialization.EnumMember(Value = "Failed")]
            Failed,
        }

        /// <summary>
        /// Resume has no case in SecurityDialogLoader or CommandErrorMessage, so it always gets
        /// their fallback results.
        /// </summary>
        public enum SecurityEvent
        {
            [System.Runtime.Serialization.EnumMember(Value = "Pause")]
            Pause,
            [System.Runtime.Serialization.EnumMember(Value = "Resume")]
            Resume,
            [System.Runtime.Serialization.EnumMember(Value = "Disable")]
            Disable,
            [System.Runtime.Serialization.EnumMember(Value = "SignOut")]
            SignOut
        }

        public enum NetworkStatus
        {
            Regular,
            Paused,
            Error,
        }
    }
}
