// Stand-in for the VPN gateways' probe answer: a UDP echo on each of the policy's
// ts.wireguard[].ip at ts.probe_settings.port. Addresses listed in the policy's gateways_down
// stay silent.
using System.Net;
using System.Net.Sockets;

namespace Server;

sealed class ProbeEcho : IDisposable
{
    private readonly object _lock = new();
    private readonly Dictionary<IPEndPoint, UdpClient> _sockets = [];
    private HashSet<string> _down = [];

    /// <summary>
    /// Listens on the endpoints of this policy and closes those it no longer names.
    /// </summary>
    public void Apply(Policy policy)
    {
        var ts = policy.Config["ts"];
        var port = (int)ts["probe_settings"]["port"];
        var wanted = ts["wireguard"].AsArray().Select(w => new IPEndPoint(IPAddress.Parse((string)w["ip"]), port)).ToHashSet();
        lock (_lock)
        {
            _down = policy.Root["gateways_down"]?.AsArray().Select(d => (string)d).ToHashSet() ?? [];
            foreach (var endpoint in _sockets.Keys.Where(e => !wanted.Contains(e)).ToList())
            {
                _sockets[endpoint].Dispose();
                _sockets.Remove(endpoint);
            }
            foreach (var endpoint in wanted.Where(e => !_sockets.ContainsKey(e)))
            {
                try
                {
                    var socket = new UdpClient(endpoint);
                    _sockets[endpoint] = socket;
                    _ = Echo(socket, endpoint);
                    Console.WriteLine($"probe echo on udp {endpoint}");
                }
                catch (SocketException ex)
                {
                    Console.WriteLine($"probe echo on udp {endpoint} failed: {ex.Message}");
                }
            }
        }
    }

    private async Task Echo(UdpClient socket, IPEndPoint endpoint)
    {
        try
        {
            while (true)
            {
                var probe = await socket.ReceiveAsync();
                if (!_down.Contains(endpoint.Address.ToString()))
                {
                    await socket.SendAsync(probe.Buffer, probe.RemoteEndPoint);
                }
            }
        }
        catch (ObjectDisposedException)
        {
            // The policy dropped this endpoint.
        }
        catch (SocketException ex)
        {
            Console.WriteLine($"probe echo on udp {endpoint} stopped: {ex.Message}");
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            foreach (var socket in _sockets.Values)
            {
                socket.Dispose();
            }
            _sockets.Clear();
        }
    }
}
