namespace RenbeRel.Models
{
    /// <summary>
    /// State of one application flow. The UI keeps the same members in the same order: the
    /// number is what goes over the IPC.
    /// </summary>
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
