/*
 * The EnumMember texts are the error_type codes that PostureCheckError parses through EnumHelper.
 * The five OS-version codes share one header, but each has its own message template, and only four
 * of them share the formatting helper. A new member needs cases in both GetLocalizedStringHeader
 * and GetLocalizedStringMessage; without them, the raw code and the passed message are shown.
 */
namespace ObdeVio.Models
{
    public enum PosturesErrorType
    {
        [System.Runtime.Serialization.EnumMember(Value = "antivirus_disabled")]
        Antivirus,
        [System.Runtime.Serialization.EnumMember(Value = "firewall_disabled")]
        Firewall,
        [System.Runtime.Serialization.EnumMember(Value = "disk_not_encrypted")]
        FullDiskEncryption,
        [System.Runtime.Serialization.EnumMember(Value = "crowdstrike_agent_not_detected")]
        DetectCrowdstrike,
        [System.Runtime.Serialization.EnumMember(Value = "low_crowdstrike_zta_score")]
        CrowdstrikeZTA,
        [System.Runtime.Serialization.EnumMember(Value = "os_version_equal")]
        OSVersionEqual,
        [System.Runtime.Serialization.EnumMember(Value = "os_version_not_equal")]
        OSVersionNotEqual,
        [System.Runtime.Serialization.EnumMember(Value = "os_version_greater_than")]
        OSVersionGreaterThan,
        [System.Runtime.Serialization.EnumMember(Value = "os_version_less_than")]
        OSVersionLessThan,
        [System.Runtime.Serialization.EnumMember(Value = "os_version_in_between")]
        OSVersionInBetween,
    }
}
