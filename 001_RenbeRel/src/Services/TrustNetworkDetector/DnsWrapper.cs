using System.Net;

namespace RenbeRel.Wrapper;

/// <summary>
/// Name lookups behind an interface, so the DNS trust check can be given another resolver.
/// </summary>
public interface IDnsWrapper
{
    IPHostEntry GetHostEntry(string hostname);
}

/// <summary>
/// Resolves through the system resolver.
/// </summary>
public class DnsWrapper : IDnsWrapper
{
    public IPHostEntry GetHostEntry(string hostname)
    {
        return System.Net.Dns.GetHostEntry(hostname);
    }
}
