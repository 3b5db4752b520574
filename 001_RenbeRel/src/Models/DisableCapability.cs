/*
 * Carries two boolean flags, traffic_steering and private_access, with snake_case names.
 */
namespace RenbeRel.Models
{
    public class DisableCapability
    {
        public bool traffic_steering { get; set; }
        public bool private_access { get; set; }
    }
}
