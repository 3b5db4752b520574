namespace RenbeRel.Models
{
    /// <summary>
    /// Answer of the register call.
    /// </summary>
    public class RegisterResponse
    {
        public Configuration config { get; set; }
        public string session_token { get; set; }
        public string user_id { get; set; }
        public ulong tenant_id { get; set; }
        /// <summary>
        /// Set by the client: the proxy the registration went through, kept with the stored
        /// response so a later session can use it without bootstrapping.
        /// </summary>
        public string ProxyUrl { get; set; }
    }
}
