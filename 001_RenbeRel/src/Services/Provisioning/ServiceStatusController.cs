/*
 * Groups string constants that the authentication flow compares with. The MPA and configuration
 * values are taken from the model classes, so both places hold the same text.
 */
namespace RenbeRel.Services
{
    /// <summary>
    /// Status values and message actions that the authentication flow compares against.
    /// </summary>
    public static class ServiceStatusController
    {
        public static class MpaConstants
        {
            public const string MSCAPP_MPA_AUTHENTICATED = RenbeRel.Models.MpaInformation.MPA_AUTHENTICATED;
            public const string MSCAPP_MPA_REAUTHENTICATE = RenbeRel.Models.MpaInformation.MPA_REAUTHENTICATE;
            public const string MSCAPP_MPA_UNAUTHENTICATED = RenbeRel.Models.MpaInformation.MPA_UNAUTHENTICATED;
        }

        public static class ConfigurationActions
        {
            public const string SessionError = RenbeRel.Models.Configuration.ACTION_SESSION_ERROR;
            public const string ConfigUpdate = RenbeRel.Models.Configuration.ACTION_CONFIG_UPDATE;
        }

        public static class TunnelActions
        {
            /// <summary>
            /// The only literal here: a tunnel message action matched as the exact text WAKE.
            /// </summary>
            public const string WAKE = "WAKE";
        }
    }
}
