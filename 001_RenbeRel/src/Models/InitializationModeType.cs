/*
 * Initialization modes; EnumHelper.ToEnumString returns each EnumMember value, identical to the
 * member name.
 */
namespace RenbeRel.Models
{
    public enum InitializationModeType
    {
        [System.Runtime.Serialization.EnumMember(Value = "always_on")]
        always_on,
        [System.Runtime.Serialization.EnumMember(Value = "on_demand")]
        on_demand
    }
}
