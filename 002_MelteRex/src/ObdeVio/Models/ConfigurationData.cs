/*
 * Defines more configuration JSON shapes: posture status and its errors, posture-check entries,
 * and the connection profile with its pause, disable, sign-out, reauthentication and
 * trusted-network detection settings. Names match JSON keys, except for parameters, which is
 * mapped explicitly.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ObdeVio.Models;

public class Postures
{
    public string posture_type { get; set; }
    public List<PostureError> errors { get; set; }
}

public class PostureError
{
    public string error_type { get; set; }
    public string message { get; set; }
    /// <summary>
    /// Declared as object, so System.Text.Json reads it as a JsonElement; the DataError classes
    /// below are shapes that its contents can be converted into.
    /// </summary>
    public Object data { get; set; }
}

public class DataErrorLowCrowdstrikeZta
{
    public string current { get; set; }
    public string minimum { get; set; }
}

public class DataErrorOsVersion
{
    public string os { get; set; }
    public string current_version { get; set; }
    public string current_build { get; set; }
    public string required_version { get; set; }
    public string required_build { get; set; }
}

public class DataErrorOsVersionBetween
{
    public string os { get; set; }
    public string current_version { get; set; }
    public string current_build { get; set; }
    public string minimum_version { get; set; }
    public string maximum_version { get; set; }
    public string minimum_build { get; set; }
    public string maximum_build { get; set; }
}

public class PostureCheck
{
    public string type { get; set; }
    /// <summary>
    /// Binds the JSON key "params"; the property is a string, so the JSON value must be a string.
    /// </summary>
    [JsonPropertyName("params")]
    public string parameters { get; set; }

    /// <summary>
    /// Params is a separate nested type with a path field; it is not the declared type of
    /// parameters.
    /// </summary>
    public class Params
    {
        public string path { get; set; }
    }
}

public class PostureStatus
{
    public Boolean posture_check_failed { get; set; }
    public List<Postures> postures { get; set; }
}

public class ConnectionProfile
{
    public const string FAILURE_MODE_OPEN = "open";
    /// <summary>
    /// The close mode's text is "closed", not "close".
    /// </summary>
    public const string FAILURE_MODE_CLOSE = "closed";
    public string id { get; set; }
    public string name { get; set; }
    public string profile_mode { get; set; }
    public TrustedNetworkSettings trusted_network_settings { get; set; }
    public Routing routing { get; set; }
    public string failure_mode { get; set; }
    public string connection_mode { get; set; }
    public PauseSettings pause_settings { get; set; }
    public DisableSettings disable_settings { get; set; }
    public SignOutSettings signout_settings { get; set; }
    /// <summary>
    /// The same type serves both timeouts; no_timeout is a separate flag kept next to the number.
    /// </summary>
    public ReauthenticationTimeout reauthentication_timeout { get; set; }
    public ReauthenticationTimeout mpa_session_timeout { get; set; }
}

public class Detection
{
    public Http http { get; set; }
    public Https https { get; set; }
    public Dns dns { get; set; }
    public Ping ping { get; set; }
}

public class DisableSettings
{
    /// <summary>
    /// Nullable, so a missing value can be told apart from false.
    /// </summary>
    public bool? disable_allowed { get; set; }
    public bool disable_enforce_password { get; set; }
    public int disable_timeout { get; set; }
    public string disable_password { get; set; }
}

public class Dns
{
    public string hostname { get; set; }
    public string ip { get; set; }
}

public class Http
{
    public string url { get; set; }
    public string validation_string { get; set; }
}

public class Https
{
    public string url { get; set; }
    public string validation_string { get; set; }
    /// <summary>
    /// Only the HTTPS probe has this switch for checking the validation string.
    /// </summary>
    public bool verify_validation_string { get; set; }
}

public class PauseSettings
{
    /// <summary>
    /// Nullable, as in DisableSettings, so a missing value can be told apart from false.
    /// </summary>
    public bool? pause_allowed { get; set; }
    public int pause_timeout { get; set; }
    public bool pause_enforce_password { get; set; }
    public string pause_password { get; set; }
}

public class Ping
{
    public string hostname { get; set; }
}

public class ProbeSettings
{
    public int port { get; set; }
    /// <summary>
    /// The probe has two separate timeouts, short and long.
    /// </summary>
    public int short_timeout { get; set; }
    public int long_timeout { get; set; }
}

public class ReauthenticationTimeout
{
    public int timeout { get; set; }
    public bool no_timeout { get; set; }
}
