/*
 * Holds the client's authentication session as a mutable model. It keeps a state string drawn from
 * the AUTHENTICATION_STATE constants, a token and timeout, the user profile and the MPA session
 * details. The nested profile and MPA objects start as new instances, so a fresh object can have
 * their fields read without a null check.
 */
using System;

namespace RenbeRel.Models
{

    public class Authentication
    {
        public const String CONTINUE_SESSION = "Continue Previous Session";
        /// <summary>
        /// Same text as Configuration.RESTART.
        /// </summary>
        public const String RESTART = "RestartUI";
        public const String EXTEND_SESSION = "Extend current session";
        public const String LOGOUT_FAILCLOSE = "Logout at session timeout";
        public const string MPA_AUTH_NOTIFY = "Mpa auth data notify";
        public const string MPA_EXTEND_SESSION_FOR_SINGLE_APP = "Extend session for single app";
        public const string MPA_EXTEND_SESSION_FOR_ALL_APPS = "Extend session for all apps";

        public const String AUTHENTICATION_STATE_UNAUTHENTICATED = "UNAUTHENTICATED";
        public const String AUTHENTICATION_STATE_AUTHENTICATED = "AUTHENTICATED";
        public const String AUTHENTICATION_STATE_REAUTHENTICATE = "REAUTHENTICATE";

        public string? State { get; set; }
        public string? Token { get; set; }
        public Int32 Timeout { get; set; }
        public UserProfile user_profile { get; set; } = new UserProfile();
        public MpaInformation mpa_state_info { get; set; } = new();
        public double lastAuthetincationTime { get; set; }
        public bool needExtendSession { get; set; }
    }

    public class UserProfile
    {
	    public string? user_id { get; set; }
	    public string? user_name { get; set; }
        public string? tenant_id { get; set; }
    }

    public class MpaInformation
    {
        public const String MPA_UNAUTHENTICATED = "MPA UNAUTHENTICATED";
        public const String MPA_AUTHENTICATED = "MPA AUTHENTICATED";
        public const String MPA_REAUTHENTICATE = "MPA REAUTHENTICATE";

        /// <summary>
        /// Defaults to the unauthenticated value, so a deserialized payload that omits mpa_state
        /// still reads as unauthenticated.
        /// </summary>
        public String mpa_state { get; set; } = MPA_UNAUTHENTICATED;
        public Boolean mpa_enable { get; set; }
        public Int32 mpa_timeout { get; set; }
        public String? app_id { get; set; }
        public int totalExpiredAppSessions {get; set;}
    }
}
