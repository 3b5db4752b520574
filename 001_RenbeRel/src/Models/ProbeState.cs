using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading;
using RenbeRel.Services;

namespace RenbeRel.Models
{
    /// <summary>
    /// The probing of one tunnel's gateways. ProbeManager publishes a copy each time one gateway's
    /// state changes.
    /// </summary>
    public class ProbeState
    {
        /// <summary>
        /// Shared by the probers of this run, so cancelling it stops them together.
        /// </summary>
        [JsonIgnore]
        public CancellationTokenSource cancelTokenSource { get; set; }

        public ProbeSettings Settings { get; set; }

        public string TunnelName { get; set; }

        /// <summary>
        /// New for every probing run, so one run's failure leads to one failover only.
        /// </summary>
        public string EventInstanceId { get; set; }

        /// <summary>
        /// One per gateway of the tunnel; created empty so a new state can be searched at once.
        /// </summary>
        public List<Prober> Probes { get; set; } = new List<Prober>();

        public class Prober
        {
            public Wireguard Destination { get; set; }

            /// <summary>
            /// IDLE until the first probe, then ACTIVE, INACTIVE or FAILED.
            /// </summary>
            public string State { get; set; }

            public bool IsActive { get; set; }

            [JsonIgnore]
            public ProbeService probeService { get; set; }
        }
    }
}
