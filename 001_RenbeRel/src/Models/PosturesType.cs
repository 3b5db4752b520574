using System.Runtime.Serialization;

namespace RenbeRel.Models
{
    /// <summary>
    /// The check types the configuration's posture_check[].type names; the OS is judged by the
    /// server from os_details and has no type here.
    /// </summary>
    public enum PosturesType
    {
        [EnumMember(Value = "anti_virus")]
        CheckAntivirus,
        [EnumMember(Value = "firewall")]
        CheckFirewall,
        [EnumMember(Value = "full_disk_encryption")]
        CheckFullDiskEncryption,
        [EnumMember(Value = "detect_crowdstrike")]
        CheckDetectCrowdstrike,
        [EnumMember(Value = "crowdstrike_zta")]
        CheckCrowdstrikeZTA,
    }
}
