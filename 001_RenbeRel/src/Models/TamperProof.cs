namespace RenbeRel.Models
{
    /// <summary>
    /// Supervision message of TamperProofingManager. It carries nothing: the action says what
    /// happened, "Start" once every controller is ready, or the type name of a controller that
    /// was restarted.
    /// </summary>
    public class TamperProof
    {
    }
}
