/*
 * Pairs a caller-supplied list of client events with a caller-supplied lock object, and defines
 * two fixed message strings.
 */
namespace RenbeRel.Models
{
    using System.Collections.Generic;

    /// <summary>
    /// Will contain Client events.
    /// </summary>
    public class EventLogs
    {
        public const string EVENT_API_NOT_AVAILABLE = "Event api not available";
        public const string CLIENT_EVENTS_UPDATE = "Update client events";

        public List<ClientEvent> ClientEvents { get; set; }
        public object GlobalLock { get; set; }

        /// <summary>
        /// Keeps both references as passed, so code sharing the lock object can guard the same
        /// list.
        /// </summary>
        public EventLogs(List<ClientEvent> clientEvents, object globalLock)
        {
            ClientEvents = clientEvents;
            GlobalLock = globalLock;
        }
    }
}
