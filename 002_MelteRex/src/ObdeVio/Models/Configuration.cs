/*
 * Defines the objects that the configuration JSON binds to. Configuration is the root; through ts
 * it reaches Ts, and from there the connection profile and its nested settings. Property names
 * match the JSON keys directly, so no renaming attributes are needed.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using MelteRex.Models;

namespace ObdeVio.Models;

public class Configuration
{
    /// <summary>
    /// These are the named string values available for Status.
    /// </summary>
    public const string BOOTSTRAPPING = "Bootstrapping";
    public const string REGISTERING = "Registering";
    public const string REGISTERED = "Registered";
    public const string SESSION_EXPIRED = "SessionExpired";
    public const string NO_SESSION = "NoSession";
    public const string INVALID_TOKEN = "InvalidToken";
    public const string INVALID_USER = "InvalidUser";
    public const string NETWORK_ERROR = "NetworkError";
    public const string INVALID_PUBLIC_KEY = "InvalidPublicKey";
    public const string BOOTSTRAP_ERROR = "BootstrapFailed";
    public const string ACCESS_FORBIDDEN = "AccessForbidden";
    public string client_ip { get; set; }
    public DateTime client_ip_expiry { get; set; }
    public DateTime session_expiry { get; set; }
    public List<PostureCheck> posture_check { get; set; }
    public PostureStatus posture_status { get; set; }
    public Ts ts { get; set; }
    /// <summary>
    /// Status is a plain string, so a value outside the constants above is still kept exactly as it
    /// was read.
    /// </summary>
    public string Status { get; set; }
    /// <summary>
    /// When applications is null it is left out of serialized output instead of being written as
    /// null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<AppData> applications { get; set; }
    /// <summary>
    /// Starts as an empty list, so it is only null if the JSON explicitly sets it to null.
    /// </summary>
    public List<string> logosChanged { get; set; } = new List<string>();
    public List<DnsInfo> dns_info { get; set; }
}

public class Routing
{
    public List<string> exempted_networks { get; set; }
}

public class SignOutSettings
{
    /// <summary>
    /// Nullable, so a missing value can be told apart from an explicit false.
    /// </summary>
    public bool? signout_allowed { get; set; }
    public string signout_password { get; set; }
    public bool signout_enforce_password { get; set; }
}

public class TrustedNetworkSettings
{
    public string mode { get; set; }
    public DisableCapability disable_capability { get; set; }
    public Detection detection { get; set; }
}

public class Ts
{
    public string id { get; set; }
    public string vpn_server { get; set; }
    public string region_affinity { get; set; }
    public ProbeSettings probe_settings { get; set; }
    /// <summary>
    /// Holds a list of servers; Tunnel.TunnelInfo indexes a list of this type with PrimaryTunnel,
    /// where 0 is primary and 1 is secondary.
    /// </summary>
    public List<Wireguard> wireguard { get; set; }
    public ConnectionProfile connection_profile { get; set; }
}

public class Wireguard
{
    public string public_key { get; set; }
    public int port { get; set; }
    public string ip { get; set; }
    public string public_ip { get; set; }
}

public class DnsInfo
{
    public string id { get; set; }

    public List<string> servers { get; set; }

    public List<string> domains { get; set; }
}

public class DisableCapability
{
    public bool traffic_steering { get; set; }

    public bool private_access { get; set; }
}
