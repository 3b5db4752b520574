using System.Collections.Generic;

namespace MelteRex.ViewModel
{
    /// <summary>
    /// View model of FailedClosedDialog: the messages of the failures that blocked the connection.
    /// </summary>
    public class FailedClosedDialogViewModel
    {
        /// <summary>
        /// Set before the dialog binds to it; null when no messages were given.
        /// </summary>
        public List<string> ListMessageError { get; set; }
    }
}
