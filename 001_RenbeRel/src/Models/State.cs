namespace RenbeRel.Models
{
    /// <summary>
    /// The authentication states, as Authentication.State holds them.
    /// </summary>
    public static class State
    {
        public const string AUTHENTICATED = Authentication.AUTHENTICATION_STATE_AUTHENTICATED;
        public const string UNAUTHENTICATED = Authentication.AUTHENTICATION_STATE_UNAUTHENTICATED;
        public const string REAUTHENTICATE = Authentication.AUTHENTICATION_STATE_REAUTHENTICATE;
    }
}
