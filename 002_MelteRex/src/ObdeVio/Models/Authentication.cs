/*
 * Plain data holders describe an app session. Authentication carries a state string, a token, a
 * timeout and timing flags, and owns a UserProfile and an MpaInformation. Both are created with
 * the object, so they are non-null until replaced. States are string constants rather than an
 * enum.
 */
namespace ObdeVio.Models
{
    /// <summary>
    /// Represent the attributes of an app session
    /// </summary>
    public class Authentication
    {
        public const string AUTHENTICATION_STATE_UNAUTHENTICATED = "UNAUTHENTICATED";
        public const string AUTHENTICATION_STATE_AUTHENTICATED = "AUTHENTICATED";
        public const string AUTHENTICATION_STATE_REAUTHENTICATE = "REAUTHENTICATE";
        /// <summary>
        /// Starts null rather than UNAUTHENTICATED, so code comparing it with the constants must
        /// handle an unset state.
        /// </summary>
        public string State { get; set; }
        public string Token { get; set; }
        public int Timeout { get; set; }
        public UserProfile user_profile { get; set; } = new UserProfile();
        public MpaInformation mpa_state_info { get; set; } = new MpaInformation();
        public double lastAuthetincationTime { get; set; }
        public bool needExtendSession { get; set; }

    }
    public class UserProfile
    {
        public string user_id { get; set; }
        public string user_name { get; set; }
        public string tenant_id { get; set; }

    }
    public class MpaInformation
    {
        public const string MPA_UNAUTHENTICATED = "MPA UNAUTHENTICATED";
        public const string MPA_AUTHENTICATED = "MPA AUTHENTICATED";
        public const string MPA_REAUTHENTICATE = "MPA REAUTHENTICATE";
        /// <summary>
        /// The initial value equals MPA_UNAUTHENTICATED, so a new instance reads as not
        /// MPA-authenticated.
        /// </summary>
        public string mpa_state { get; set; } = "MPA UNAUTHENTICATED";
        public bool mpa_enable { get; set; }
        public int mpa_timeout { get; set; }
        public string app_id { get; set; }
        public int totalExpiredAppSessions { get; set; }
    }

}
