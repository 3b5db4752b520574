namespace RenbeRel.Models
{
    /// <summary>
    /// Body of the register call. One shared instance is filled anew before each registration.
    /// </summary>
    public class RegisterRequest
    {
        private static readonly Lazy<RegisterRequest> _instance = new Lazy<RegisterRequest>(() => new RegisterRequest());

        public static RegisterRequest GetInstance => _instance.Value;

        public Posture.PostureDetails posture_details { get; set; }
        public string vpn_type { get; set; }
        /// <summary>
        /// Only public_key is sent filled in; the peer fields belong to the server's answer.
        /// </summary>
        public Wireguard wireguard { get; set; } = new Wireguard();
        public Device client_details { get; set; } = new Device();

        /// <summary>
        /// The client machine: host name and address for registration, OS details for posture.
        /// </summary>
        public class Device
        {
            public string host_name { get; set; }
            public string local_ip { get; set; }
            public string os { get; set; }
            public string os_version { get; set; }
            public string build_version { get; set; }
            public string client_id { get; set; }
            public string os_type { get; set; }
            public string os_user_id { get; set; }
            public string device { get; set; }
            public string UBR { get; set; }
            public string client_version { get; set; }
        }
    }
}
