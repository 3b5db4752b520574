/*
 * Profile modes; EnumMember gives each a wire string identical to its member name, for
 * EnumHelper.ToEnumString.
 */
namespace RenbeRel.Models
{
    public enum ProfileModeType
    {
        [System.Runtime.Serialization.EnumMember(Value = "all")]
        all,
        [System.Runtime.Serialization.EnumMember(Value = "mpa")]
        mpa,
        [System.Runtime.Serialization.EnumMember(Value = "ts")]
        ts
    }
}
