/*
 * Plain data holders for an application access description. NetworkAccess lists destinations with
 * protocol and ports and carries a launch URL and an authentication timeout. IsolationAccess
 * carries URLs. ApplicationAccess combines both. Property names of these are lower snake case,
 * unlike ApplicationSession and ApplicationStats.
 */
using System;
using System.Collections.Generic;

namespace MelteRex.Models;

public class DestinationDetails
{
    public string destination { get; set; }
    public string protocol     { get; set; }
    public string ports        { get; set; }
}

public class AuthenticationTimeoutApplication
{
    /// <summary>
    /// no_timeout is a separate flag from timeout, so a timeout of zero is not by itself the only
    /// way to express "no timeout".
    /// </summary>
    public int timeout    { get; set; }
    public bool no_timeout { get; set; }
}


public class NetworkAccess
{
    public List<DestinationDetails> destination_details { get; set; }
    public string initialization_mode { get; set; }    
    public string launch_url { get; set; }
    public AuthenticationTimeoutApplication authentication_timeout { get; set; }
}

public class IsolationAccess
{
    public string url { get; set; }
    public string raw_launch_url { get; set; }

}

public class ApplicationAccess
{
    public NetworkAccess network_access { get; set; }
    public IsolationAccess isolation_access { get; set; }

    
}

public class ApplicationSession
{
    public DateTime StartTime { get; set; }
    public DateTime ExpireTime { get; set; }
}

/// <summary>
/// Unsigned 64-bit traffic counters, with last-seen times for packets, discards and errors.
/// </summary>
public class ApplicationStats
{
    public DateTime LastPacketSeenTime { get; set; }
    public ulong PacketsSent { get; set; }
    public ulong BytesSent { get; set; }
    public ulong PacketsReceived { get; set; }
    public ulong BytesReceived { get; set; }
    public ulong Discarded { get; set; }
    public DateTime LastDiscardTime { get; set; }
    public ulong Errors { get; set; }
    public DateTime LastErrorTime { get; set; }
}

public class FlowData
{
    public Dictionary<string, ApplicationFlowInfo> applicationFlowInfo {get;set;}
}
