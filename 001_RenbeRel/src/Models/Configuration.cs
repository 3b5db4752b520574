/*
 * Models a client configuration payload: a status, the client IP and session expiry, posture
 * checks and their results, and a Ts block. The Ts block holds the VPN server, the WireGuard peers
 * and a connection profile with pause, disable, sign-out, reauthentication and trusted-network
 * settings. Configuration.isValid walks this tree to decide whether the payload is complete enough
 * to use, logging each missing part. Unknown JSON keys are kept in ExtensionData, and the key pair
 * is never serialized.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using RenbeRel.Services.Logging;
namespace RenbeRel.Models
{
    public class Postures
    {
        public String? posture_type { get; set; }
        public List<PostureError>? errors { get; set; }
    }

    public class PostureError
    {
        public String? error_type { get; set; }
        public String? message { get; set; }
        public Object? data { get; set; }
    }

    public class PostureCheck
    {
        public String? type { get; set; }
        /// <summary>
        /// Bound to the JSON key params and kept as a string rather than an object.
        /// </summary>
        [JsonPropertyName("params")] public String? parameters { get; set; }

        public class Params
        {
            public String? path { get; set; }
        }
    }

    public class PostureStatus
    {
        public Boolean posture_check_failed { get; set; }
        public List<Postures>? postures { get; set; }
    }

    public class ConnectionProfile
    {
        /// <summary>
        /// Values for failure_mode; FAILURE_MODE_CLOSE holds the text closed.
        /// </summary>
        public const string FAILURE_MODE_OPEN = "open";
        public const string FAILURE_MODE_CLOSE = "closed";
        public String? id { get; set; }
        public String? name { get; set; }
        public TrustedNetworkSettings? trusted_network_settings { get; set; }
        public Routing? routing { get; set; }
        public String? failure_mode { get; set; }
        public String? connection_mode { get; set; }
        public PauseSettings? pause_settings { get; set; }
        public DisableSettings? disable_settings { get; set; }
        public SignOutSettings? signout_settings { get; set; }
        /// <summary>
        /// Bound to the JSON key reauthentication. isValid requires this field but does not check
        /// mpa_session_timeout below.
        /// </summary>
        [JsonPropertyName("reauthentication")] public  ReauthenticationTimeout? reauthentication_timeout { get; set; }
        public ReauthenticationTimeout? mpa_session_timeout { get; set; }
        /// <summary>
        /// Defaults to ts when the key is absent. isValid demands connection_mode only when
        /// profile_mode is set and is not the mpa mode.
        /// </summary>
        public String? profile_mode { get; set; } = "ts";
        /// <summary>
        /// Starts as an empty list, so a payload without the key leaves an empty list rather than
        /// null; an explicit JSON null still sets null.
        /// </summary>
        public List<DestinationDetails>? selective_traffic_steering { get; set; } = new List<DestinationDetails>();
    }
    
    public class Detection
    {
        public Http? http { get; set; }
        public Https? https { get; set; }
        public Dns? dns { get; set; }
        public Ping? ping { get; set; }
    }
    public class DisableSettings
    {
        public Boolean disable_allowed { get; set; }
        public Boolean disable_enforce_password { get; set; }
        public Int32 disable_timeout { get; set; }
        public String? disable_password { get; set; }
    }

    public class Dns
    {
        public String? hostname { get; set; }
        public String? ip { get; set; }
    }

    public class Http
    {
        public String? url { get; set; }
        public String? validation_string { get; set; }
    }

    public class Https
    {
        public String? url { get; set; }
        public String? validation_string { get; set; }
        public Boolean verify_validation_string { get; set; }
    }

    public class PauseSettings
    {
        public Boolean pause_allowed { get; set; }
        public Int32 pause_timeout { get; set; }
        public Boolean pause_enforce_password { get; set; }
        public String? pause_password { get; set; }
    }

    public class Ping
    {
        public String? hostname { get; set; }
    }

    public class ProbeSettings
    {
        public Int32 port { get; set; }
        public Int32 short_timeout { get; set; }
        public Int32 long_timeout { get; set; }
    }

    public class ReauthenticationTimeout
    {
        public Int32 timeout { get; set; }
        public Boolean no_timeout { get; set; }
    }

    public class Configuration
    {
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
        public const string NOT_IP_OWNER = "notIPOwner";
        public const string NO_POLICY = "noPolicy";
        public const string ACTION_ACCESS_FORBIDDEN = "ConfigAccessForbidden";
        public const string ACTION_GET_CONFIG = "GetConfig";
        public const string ACTION_CONFIG_UPDATE = "ConfigUpdate";
        public const string ACTION_LOGO_UPDATE = "LogoUpdate";
        public const string ACTION_SESSION_ERROR = "SessionError";
        /// <summary>
        /// Shares the text NetworkError with NETWORK_ERROR, so a string compare cannot tell this
        /// action from that status.
        /// </summary>
        public const string ACTION_NETWORK_ERROR = "NetworkError";
        public const string INIT_POLICY = "InitPolicy";
        /// <summary>
        /// Same text as Authentication.RESTART.
        /// </summary>
        public const string RESTART = "RestartUI";

        /// <summary>
        /// Starts as NO_SESSION until a payload or a caller sets another status.
        /// </summary>
        public String Status { get; set; } = NO_SESSION;

        public String? client_ip { get; set; }
        public DateTime client_ip_expiry { get; set; }
        public DateTime session_expiry { get; set; }
        public Int32 polling_interval { get; set; }
        public List<PostureCheck>? posture_check { get; set; }
        public PostureStatus? posture_status { get; set; }
        public Ts? ts { get; set; }
        public List<DnsInfo>? dns_info { get; set; }
        /// <summary>
        /// Collects every JSON key that has no matching property, so unrecognized fields survive a
        /// read and are written back on serialization.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, Object>? ExtensionData { get; set; }

        /// <summary>
        /// Excluded from JSON in both directions, so the key pair is never read from or written to
        /// a payload.
        /// </summary>
        [JsonIgnore] 
        public TunnelConfig.KeyPair? _keyPair { get; set; }

        /// <summary>
        /// Taken from the shared LogService instance; as a private field it is not part of the
        /// JSON.
        /// </summary>
        private readonly ILogService _logService = LogService.GetInstance;

        public String? IfNoneMatchEtag { get; set; }

        /// <summary>
        /// Returns false at once when ts or its connection_profile is missing, since the later
        /// checks dereference them. After that it keeps checking and only clears valid, so each
        /// missing setting gets its own log line. For example, a profile lacking both
        /// pause_settings and signout_settings logs two lines and returns false. WireGuard peers
        /// are required only when checkWireguard is true.
        /// </summary>
        public bool isValid(bool checkWireguard = false)
        {
            if (ts == null)
            {
                _logService.LogInfo("ts is required to be valid");
                return false;
            }

            if (ts.connection_profile == null)
            {
                _logService.LogInfo("ts.connection_profile is required to be valid");
                return false;
            }
            
            var valid = true;
            if (ts.connection_profile.pause_settings == null) 
            {
                _logService.LogInfo("ts.connection_profile.pause_settings is required to be valid");
                valid = false;
            }

            if (ts.connection_profile.disable_settings == null)
            {
                _logService.LogInfo("ts.connection_profile.disable_settings is required to be valid");
                valid = false;
            }

            if (ts.connection_profile.signout_settings == null) 
            {
                _logService.LogInfo("ts.connection_profile.signout_settings is required to be valid");
                valid = false;
            }

            if (ts.connection_profile.reauthentication_timeout == null) 
            {
                _logService.LogInfo("ts.connection_profile.reauthentication_timeout is required to be valid");
                valid = false;
            }

            
            // connection_mode may be null only when profile_mode is null or equals the name of
            // ProfileModeType.mpa, compared ordinally and case-sensitively. For example,
            // profile_mode ts with no connection_mode fails, while mpa passes.
            if (ts.connection_profile.connection_mode == null &&
                ts.connection_profile.profile_mode != null )
            {
                if( !ts.connection_profile.profile_mode.Equals(ProfileModeType.mpa.ToString()))
                {
                    _logService.LogInfo("ts.connection_profile.connection_mode is required to be valid");
                    valid = false;
                }
            }


            // Detection settings are required only when trusted network settings exist and name a
            // mode; with no mode, the block may lack detection.
            if(ts.connection_profile.trusted_network_settings!=null &&
               ts.connection_profile.trusted_network_settings.mode!=null &&
                ts.connection_profile.trusted_network_settings.detection == null )
            {
                _logService.LogInfo("ts.connection_profile.trusted_network_settings.detection is required to be valid");
                valid = false;
            }

            if (checkWireguard && ts.wireguard == null)
            {
                _logService.LogInfo("ts.wireguard is required to be valid");
                valid = false;
            }

            return valid;
        }
        
        /// <summary>
        /// Left out of serialized output when null; on reading, a missing key leaves the initial
        /// empty list.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<AppData>? applications { get; set; } = new List<AppData>();
        
        public List<String> logosChanged { get; set; } = new List<String>();
    }

    public class Routing
    {
        public List<string> exempted_networks { get; set; } = new List<string> { };
    }

    public class SignOutSettings
    {
        public Boolean signout_allowed { get; set; }
        public String? signout_password { get; set; }
        public Boolean signout_enforce_password { get; set; }
    }

    public class TrustedNetworkSettings
    {
        public String? mode { get; set; }
        public Detection? detection { get; set; }
        /// <summary>
        /// Starts as a new DisableCapability, so a missing key gives a default object instead of
        /// null.
        /// </summary>
        public DisableCapability disable_capability { get; set; } = new DisableCapability();
    }

    public class Ts
    {
        public String? id { get; set; }
        public String? vpn_server { get; set; }
        public String? region_affinity { get; set; }
        public ProbeSettings? probe_settings { get; set; }
        public List<Wireguard>? wireguard { get; set; }
        public ConnectionProfile? connection_profile { get; set; }
    }
}
