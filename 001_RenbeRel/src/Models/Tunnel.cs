using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json.Serialization;

namespace RenbeRel.Models;

/// <summary>
/// Tunnel state as published by TunnelManager and sent to the UI; the status and action strings are
/// compared exactly.
/// </summary>
public class Tunnel
{
    private TunnelInfo _info;

    public Tunnel()
    {
        // Created here so Info is not null on a new Tunnel.
        _info = new TunnelInfo();
    }

    public TunnelInfo Info
    {
        get => _info;
        set => _info = value;
    }

    public class TunnelInfo
    {
        public string VpnServer { get; set; }

        [JsonPropertyName("status")]
        public string Status { get; set; } = "Disconnected";

        [JsonPropertyName("ip")]
        public string Ip { get; set; }

        [JsonPropertyName("duration")]
        public int Duration { get; set; }

        /// <summary>
        /// Unsigned 64-bit counters, so long sessions do not overflow them.
        /// </summary>
        [JsonPropertyName("bytes_sent")]
        public ulong BytesSent { get; set; }

        [JsonPropertyName("bytes_received")]
        public ulong BytesReceived { get; set; }

        /// <summary>
        /// Has no JSON name attribute, so it is serialized under its own property name.
        /// </summary>
        public long RemainingPauseDisable { get; set; }

        public List<Wireguard> Wireguard { get; set; }
        public List<string> ExemptedNetworks { get; set; }

        /// <summary>
        /// Routes the tunnel service added around the tunnel, through the direct interface.
        /// </summary>
        public List<string> AddedRoutes { get; set; }

        // index of the tunnel thats being used - 0 for primary, 1 for secondary
        public int PrimaryTunnel { get; set; }

        /// <summary>
        /// Response objects corresponding to each active/paused tunnel
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, CommandResponse> _commandResponses { get; set; } = new Dictionary<string, CommandResponse>();

        /// <summary>
        /// Timestamps of failed MPA sessions, to ensure that we don't attempt to reconnect to the failed VPN server
        /// before a timeout
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, DateTime> _failedTunnels { get; set; } = new Dictionary<string, DateTime>();

        /// <summary>
        /// Drives whether user is in a trusted network
        /// </summary>
        public bool InTrustedNetwork { get; set; }

        /// <summary>
        /// Active MPA sessions. The maps are created with the instance, so a copy made through JSON,
        /// which leaves them out, still has empty ones.
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, Configuration> _activeTunnels { get; set; } = new Dictionary<string, Configuration>();

        /// <summary>
        /// Paused MPA sessions
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, Configuration> _pausedTunnels { get; set; } = new Dictionary<string, Configuration>();

        /// <summary>
        /// Time stamp when pause/disable occurs locally
        /// </summary>
        public DateTime PauseDisableStartTime { get; set; }

        /// <summary>
        /// Time stamp when the timer for pause/disable disconnect completes
        /// This will be the time after which the vpn session should get reconnected
        /// </summary>
        public DateTime PauseDisableEndTime { get; set; }

        /// <summary>
        /// Connection name 
        /// </summary>
        [JsonIgnore]
        public string _tunnelName { get; set; } = "";

        /// <summary>
        /// APIs whose domains/IP addresses require whitelisting for the health check to pass
        /// This should be the combination of secondary URL host and all domains defined by the MPA settings (user defined)
        /// This will be the union of trusted domains along with their IP addresses
        /// </summary>
        [JsonIgnore]
        public List<string> _exemptedHosts { get; set; } = new List<string>();

        /// <summary>
        /// The addresses last resolved for each exempted host, with the time each was last seen.
        /// Not serialized: JSON cannot key a dictionary by IPAddress.
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, Dictionary<IPAddress, DateTime>> _exemptedHostIpsCache { get; set; } = new Dictionary<string, Dictionary<IPAddress, DateTime>>();

        /// <summary>
        /// Time when the next DNS refresh for exempted hosts would take place
        /// </summary>
        [JsonIgnore]
        public DateTime _exemptedHostNextDnsRefreshTime { get; set; }
        
        /// <summary>
        /// Time when the tunnel was established (only used by primary metrics for now)
        /// </summary>
        public DateTime _tunnelStartTime { get; set; }

        /// <summary>
        /// Created here so TunnelError is never null on a new instance.
        /// </summary>
        public Error TunnelError { get; set; } = new Error();

        public string LastFailedProbe { get; set; }

        public bool SelectedByDns { get; set; }

        public bool ResetAdapter { get; set; }

        public bool UserSignedOut { get; set; }
    }
}
