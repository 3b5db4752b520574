namespace ObdeVio.Models;

/// <summary>
/// A service reply kept per tunnel (Tunnel.TunnelInfo._commandResponses, never serialized). The UI
/// reads replies through IPC.IpcResponseEventArgs, so it needs none of the reply's fields here.
/// </summary>
public class CommandResponse
{
}
