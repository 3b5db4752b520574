// Stand-in for the provisioning server: the client sessions, their session
// tokens and the client IP leases taken from the policy's client_ip_range.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Server;

sealed class Session
{
    public string Token { get; init; }
    public string UserId { get; init; }
    public string PublicKey { get; init; }
    public DateTime SessionExpiry { get; init; }
    public string ClientIp { get; set; }
    public DateTime LeaseExpiry { get; set; }
    public JsonNode Posture { get; set; }
}

sealed class SessionTable
{
    private readonly object _lock = new();
    private readonly Dictionary<string, Session> _sessions = [];

    public Session Find(string token)
    {
        lock (_lock)
        {
            return token != null && _sessions.TryGetValue(token, out var session) ? session : null;
        }
    }

    public void Remove(Session session)
    {
        lock (_lock)
        {
            _sessions.Remove(session.Token);
        }
    }

    /// <summary>
    /// Opens a session with a fresh token and a leased address. Returns null, with the error
    /// code, when the key is held by another user or no address is free. A key the same user
    /// registered before ends that earlier session.
    /// </summary>
    public Session Register(string userId, string publicKey, Policy policy, out string error)
    {
        lock (_lock)
        {
            error = null;
            var previous = _sessions.Values.FirstOrDefault(s => s.PublicKey == publicKey);
            if (previous != null && previous.UserId != userId)
            {
                error = "publicKeyInUse";
                return null;
            }
            if (previous != null)
            {
                _sessions.Remove(previous.Token);
            }
            var session = new Session
            {
                Token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                UserId = userId,
                PublicKey = publicKey,
                SessionExpiry = DateTime.UtcNow.AddSeconds(policy.SessionSeconds),
            };
            if (!Lease(session, policy))
            {
                error = "noAddressFree";
                return null;
            }
            _sessions[session.Token] = session;
            return session;
        }
    }

    /// <summary>
    /// Extends the lease of the address the session holds. The error code names why not.
    /// </summary>
    public bool Renew(Session session, string clientIp, Policy policy, out string error)
    {
        lock (_lock)
        {
            error = clientIp != session.ClientIp ? "notIPOwner" : session.LeaseExpiry <= DateTime.UtcNow ? "leaseExpired" : null;
            if (error == null)
            {
                session.LeaseExpiry = DateTime.UtcNow.AddSeconds(policy.IpLeaseSeconds);
            }
            return error == null;
        }
    }

    /// <summary>
    /// Keeps the session's address while no other session took it, else leases the lowest free
    /// one.
    /// </summary>
    public bool Allocate(Session session, Policy policy)
    {
        lock (_lock)
        {
            return Lease(session, policy);
        }
    }

    private bool Lease(Session session, Policy policy)
    {
        var now = DateTime.UtcNow;
        var taken = _sessions.Values.Where(s => s != session && s.LeaseExpiry > now).Select(s => s.ClientIp).ToHashSet();
        var range = policy.Root["client_ip_range"];
        var first = ToNumber((string)range["first"]);
        var last = ToNumber((string)range["last"]);
        var candidates = session.ClientIp != null ? new[] { ToNumber(session.ClientIp) }.Concat(Numbers(first, last)) : Numbers(first, last);
        foreach (var number in candidates.Where(n => n >= first && n <= last))
        {
            var ip = new IPAddress(BitConverter.GetBytes(number).Reverse().ToArray()).ToString();
            if (!taken.Contains(ip))
            {
                session.ClientIp = ip;
                session.LeaseExpiry = now.AddSeconds(policy.IpLeaseSeconds);
                return true;
            }
        }
        return false;
    }

    private static IEnumerable<uint> Numbers(uint first, uint last)
    {
        for (var n = first; n <= last && n >= first; n++)
        {
            yield return n;
        }
    }

    private static uint ToNumber(string ip) => BitConverter.ToUInt32(IPAddress.Parse(ip).GetAddressBytes().Reverse().ToArray());
}
