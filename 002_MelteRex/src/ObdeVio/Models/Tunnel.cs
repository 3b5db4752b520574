using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json.Serialization;

namespace ObdeVio.Models;

/// <summary>
/// Tunnel state as reported by the service; the status and action strings are compared exactly.
/// </summary>
public class Tunnel
{
    public const string DISCONNECTED = "Disconnected";
    public const string TRUSTED_NETWORK_CHECK = "Trusted Network Check";
    public const string RESOLVING_DNS = "Resolving DNS";
    public const string CONNECTING = "Connecting";
    public const string CONNECTED = "Connected";
    public const string PAUSED = "Paused";
    public const string DISABLED = "Disabled";
    public const string FAILED = "Failed";
    public const string ACTION_STATS = "STATS";
    public const string ACTION_STARTED = "STARTED";
    public const string ACTION_PAUSED = "PAUSED";
    public const string ACTION_STOPPED = "STOPPED";
    /// <summary>
    /// Value that asks for the UI to be restarted, rather than a tunnel status.
    /// </summary>
    public const string RESTART = "RestartUI";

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
        public string Status { get; set; } = DISCONNECTED;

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

        // index of the tunnel thats being used - 0 for primary, 1 for secondary
        public int PrimaryTunnel { get; set; }

        /// <summary>
        /// Response objects corresponding to each active/paused tunnel
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, CommandResponse> _commandResponses { get; set; }

        /// <summary>
        /// Timestamps of failed MPA sessions, to ensure that we don't attempt to reconnect to the failed VPN server
        /// before a timeout
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, DateTime> _failedTunnels { get; set; }

        /// <summary>
        /// Drives whether user is in a trusted network
        /// </summary>
        public bool InTrustedNetwork { get; set; }

        /// <summary>
        /// Active MPA sessions
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, Configuration> _activeTunnels { get; set; }

        /// <summary>
        /// Paused MPA sessions
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, Configuration> _pausedTunnels { get; set; }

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
        /// Hold the current IP address(es) for each of the exempted hosts
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, IPHostEntry> _currentExemptedHostIps { get; set; }

        /// <summary>
        /// Hold the IP address(es) for each of the exempted hosts
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, IPHostEntry> _previousExemptedHostIps { get; set; }


        /// <summary>
        /// Time when the next DNS refresh for exempted hosts would take place
        /// </summary>
        [JsonIgnore]
        public DateTime _exemptedHostNextDnsRefreshTime { get; set; }
        
        /// <summary>
        /// Time when the tunnel was established (only used by primary metrics for now)
        /// </summary>
        public DateTime _tunnelStartTime { get; set; }

        [JsonIgnore]
        public string ActiveServerIp
        {
            get
            {
                // A null list gives an empty string. An empty list or a PrimaryTunnel out of range
                // throws instead, for example PrimaryTunnel 1 with only one entry.
                if (Wireguard == null)
                {
                    return String.Empty;
                }

                return Wireguard[PrimaryTunnel].ip;
            }
        }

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
