/*
 * Re-exports the action constants of Configuration as compile-time constants, so a check against
 * ConfigUpdate matches exactly what ACTION_CONFIG_UPDATE holds.
 */
namespace RenbeRel.Models
{
    /// <summary>
    /// Actions of the Configuration messages that provisioning publishes.
    /// </summary>
    public static class TunnelUpdateSettings
    {
        public const string GetConfig = Configuration.ACTION_GET_CONFIG;
        public const string ConfigUpdate = Configuration.ACTION_CONFIG_UPDATE;
        public const string LogoUpdate = Configuration.ACTION_LOGO_UPDATE;
        public const string SessionError = Configuration.ACTION_SESSION_ERROR;
        public const string NetworkError = Configuration.ACTION_NETWORK_ERROR;
        /// <summary>
        /// This name maps to ACTION_ACCESS_FORBIDDEN, whose name has no CONFIG in it.
        /// </summary>
        public const string ConfigAccessForbidden = Configuration.ACTION_ACCESS_FORBIDDEN;
    }
}
