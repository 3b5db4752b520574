namespace RenbeRel.Models
{
    /// <summary>
    /// The device checks collected by PostureManager; sent to the server, which judges them and
    /// answers with the configuration's posture_status.
    /// </summary>
    public class Posture
    {
        public PostureDetails posture_details { get; set; }

        public class PostureDetails
        {
            public Antivirus anti_virus { get; set; }
            public CrowdstrikeZtna crowdstrike_zta { get; set; }
            public DetectCrowdstrike detect_crowdstrike { get; set; }
            public Firewall firewall { get; set; }
            public FullDiskEncryption full_disk_Encryption { get; set; }
            public OsDetails os_details { get; set; }
        }

        /// <summary>
        /// A check that is either on or off.
        /// </summary>
        public class EnabledCheck
        {
            public bool enabled { get; set; }
        }

        public class Antivirus : EnabledCheck { }

        public class Firewall : EnabledCheck { }

        public class FullDiskEncryption : EnabledCheck { }

        public class DetectCrowdstrike : EnabledCheck { }

        public class CrowdstrikeZtna
        {
            /// <summary>
            /// Text of the ZTA data file, null when there is none.
            /// </summary>
            public string crowdstrike_zta_file { get; set; }
        }

        public class OsDetails
        {
            public string os { get; set; }
            public string version { get; set; }
            public string os_type { get; set; }
            public string os_user_id { get; set; }
        }
    }
}
