using RenbeRel.Models;

namespace RenbeRel
{
    /// <summary>
    /// Message actions, states and registry names that several controllers compare against, and
    /// the list comparison they share.
    /// </summary>
    public static class Constants
    {
        public const string ACTION_RESTART_UI = Authentication.RESTART;

        public const string EVENT_ACTION_AUTH_EXTEND_CURRENT_SESSION = Authentication.EXTEND_SESSION;
        public const string EVENT_ACTION_AUTH_DATA_NOTIFY = Authentication.MPA_AUTH_NOTIFY;
        public const string EVENT_ACTION_AUTH_EXTEND_SINGLE_SESSION = Authentication.MPA_EXTEND_SESSION_FOR_SINGLE_APP;
        public const string EVENT_ACTION_AUTH_EXTEND_ALLSESSION = Authentication.MPA_EXTEND_SESSION_FOR_ALL_APPS;

        public const string AUTH_STATE_AUTHENTICATED = Authentication.AUTHENTICATION_STATE_AUTHENTICATED;

        /// <summary>
        /// Action of a ProbeState whose prober failed.
        /// </summary>
        public const string EVENT_ACTION_PROBE_FAILED = "FAILED";

        /// <summary>
        /// Shortest polling interval of the provisioning server, 10 seconds.
        /// </summary>
        public const int MIN_POLL_INTERVAL_MS = 10000;

        /// <summary>
        /// The Network Location Awareness service's web probe (HKLM), tried first for captive
        /// portal detection.
        /// </summary>
        public const string CAPTIVE_PORTAL_REGISTRY_HIVE_NLASVC = @"SYSTEM\CurrentControlSet\Services\NlaSvc\Parameters\Internet";
        public const string REGISTRY_KEY_NLASVC_ACTIVE_WEB_PROBE_HOST = "ActiveWebProbeHost";
        public const string REGISTRY_KEY_NLASVC_ACTIVE_WEB_PROBE_PATH = "ActiveWebProbePath";
        public const string REGISTRY_KEY_NLASVC_ACTIVE_WEB_PROBE_CONTENT = "ActiveWebProbeContent";

        /// <summary>
        /// True when the two lists do not hold the same entries, in any order. A null list counts
        /// as empty, so a list that was never set equals an empty one.
        /// </summary>
        public static bool ListChanged(List<string> previous, List<string> current)
        {
            return !(previous ?? new List<string>()).ToHashSet().SetEquals(current ?? new List<string>());
        }
    }
}
