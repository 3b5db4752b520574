/*
 * Lists six plain flow states. With no EnumMember attributes, each state's text form is its member
 * name.
 */
namespace MelteRex.Models
{
    public enum FlowState
    {
        none,
        connecting,
        connected,
        disconnected,
        expired,
        error
    }
}
