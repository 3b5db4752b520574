/*
 * Access modes, each with an EnumMember wire string equal to its member name, which
 * EnumHelper.ToEnumString returns.
 */
namespace RenbeRel.Models
{
    public enum AccessModeType
    {
        [System.Runtime.Serialization.EnumMember(Value = "isolation")]
        isolation,
        [System.Runtime.Serialization.EnumMember(Value = "network")]
        network,
        [System.Runtime.Serialization.EnumMember(Value = "sts")]
        sts
    }
}
