namespace RenbeRel.Models
{
    using System;

    /// <summary>
    /// Traffic counters for one application; received values only apply when both directions are
    /// tracked.
    /// </summary>
    public class ApplicationStats
    {
        /// <summary>
        /// Time of last sent packet.
        /// </summary>
        public DateTime LastPacketSeenTime { get; set; }

        /// <summary>
        /// Amount of sent packets.
        /// </summary>
        public ulong PacketsSent { get; set; }

        /// <summary>
        /// Amount of sent bytes.
        /// </summary>
        public ulong BytesSent { get; set; }

        /// <summary>
        /// Amount of received packets.
        /// Valid only if FlowDirection = both.
        /// </summary>
        public ulong PacketsReceived { get; set; }

        /// <summary>
        /// Amount of received bytes.
        /// Valid only if FlowDirection = both.
        /// </summary>
        public ulong BytesReceived { get; set; }

        /// <summary>
        /// Amount of blocked packets by this application.
        /// If firewall blocks a connection, we receive this.
        /// </summary>
        public ulong Discarded { get; set; }

        /// <summary>
        /// Time of last blocked packet.
        /// </summary>
        public DateTime LastDiscardTime { get; set; }

        /// <summary>
        /// Amount of errors for this application.
        /// If firewall fails to steer, we receive this.
        /// </summary>
        public ulong Errors { get; set; }

        /// <summary>
        /// Time of last error packet.
        /// </summary>
        public DateTime LastErrorTime { get; set; }
    }
}
