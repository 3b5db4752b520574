/*
 * Runs a WireGuard NT adapter through native calls and keeps the IP forwarding table in step with
 * it. Start, Update and Stop run on the thread pool under one lock and hand off to StartLocked,
 * Apply and StopLocked. Apply packs the configuration into a native blob, writes it, brings the
 * adapter up, then brings two route dictionaries to their wanted state through SetRoutes. IPv6
 * default routes removed for a full tunnel are kept in a list until RestoreIPv6 recreates them. A
 * second lock, the carrier NAT dictionary itself, guards the address pool, and a WMI watcher
 * reports changes to a registry logging switch.
 */
global using RenbeRel.Services.Tunnel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using RenbeRel.Models;
using RenbeRel.Services.Logging;
using RenbeRel.Services.RegistryUtils;

namespace RenbeRel.Services.Tunnel
{
    /// <summary>
    /// Runs the tunnel on a WireGuard NT adapter and keeps the routes it needs in the IP forwarding
    /// table: the peers' allowed IPs through the adapter, and the gateway endpoints and exempted
    /// networks around it through the direct interface ("added routes"). While the tunnel carries the
    /// default route, the IPv6 default routes are taken out so no traffic leaves beside it. It also
    /// hands out the carrier NAT (100.64.0.0/10) addresses of the tunnel and the DNS flows.
    /// </summary>
    public sealed partial class TunnelService
    {
        #region private const
        /// <summary>
        /// Passed as the tunnel type when a new adapter is created.
        /// </summary>
        private const string TUNNEL_TYPE = "WireGuard";
        /// <summary>
        /// Used both to read the registry value and in the WQL filter of the change watcher.
        /// </summary>
        private const string LOG_DETAILS_VALUE = "IsGetLogDetails";
        /// <summary>
        /// Compared as exact text against the peers' allowed IPs, so only this spelling counts as
        /// the default route.
        /// </summary>
        private const string DEFAULT_ROUTE = "0.0.0.0/0";
        // 100.64.0.1 .. 100.127.255.254
        private const uint CNAT_FIRST = 0x64400001;
        private const uint CNAT_LAST = 0x647FFFFE;
        #endregion

        #region public types
        /// <summary>
        /// Success is 0, so a TunnelError whose Code is never set reads as Success.
        /// </summary>
        public enum ErrorCode
        {
            Success = 0,
            AdapterFailed,
            ConfigurationFailed,
            AddressFailed,
            RouteFailed,
            NotRunning
        }

        /// <summary>
        /// Status carries the outcome; Code and Message only say something when Status is false.
        /// </summary>
        public class TunnelError
        {
            public bool Status { get; set; }
            public ErrorCode Code { get; set; }
            public string Message { get; set; } = "";
        }
        #endregion

        #region private property
        /// <summary>
        /// Lazy creation with its default thread safety, so every caller gets the same instance.
        /// </summary>
        private static readonly Lazy<TunnelService> _instance = new Lazy<TunnelService>(() => new TunnelService());
        private static readonly IRegistryService _registryService = new RegistryService();
        private readonly ILogService _logService = LogService.GetInstance;
        /// <summary>
        /// Guards the adapter handle, its LUID, _config, both route dictionaries and the removed
        /// IPv6 list. The carrier NAT pool uses its own dictionary as lock instead.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// IntPtr.Zero means no adapter is open; most methods check this before any native call.
        /// </summary>
        private IntPtr _adapter;
        /// <summary>
        /// Zero while no adapter is open; FindDirectRoute then accepts a default route on any
        /// interface.
        /// </summary>
        private ulong _adapterLuid;
        /// <summary>
        /// Null when the tunnel is not running. It is set only once the configuration is written
        /// and the adapter is up, so it stays set even when the routes then fail.
        /// </summary>
        private TunnelConfig _config;
        // route text -> row, for the routes through the adapter and those around it
        private readonly Dictionary<string, MIB_IPFORWARD_ROW2> _tunnelRoutes = new Dictionary<string, MIB_IPFORWARD_ROW2>();
        /// <summary>
        /// Each value is the row as created, so SetRoutes deletes exactly that row later.
        /// </summary>
        private readonly Dictionary<string, MIB_IPFORWARD_ROW2> _addedRoutes = new Dictionary<string, MIB_IPFORWARD_ROW2>();
        /// <summary>
        /// Only rows whose deletion succeeded, so RestoreIPv6 recreates just what was taken out.
        /// </summary>
        private readonly List<MIB_IPFORWARD_ROW2> _removedIPv6Routes = new List<MIB_IPFORWARD_ROW2>();
        // carrier NAT address -> the real address it stands for
        private readonly Dictionary<string, string> _cnatAddresses = new Dictionary<string, string>();
        /// <summary>
        /// Created on the first registration and reused by every later one.
        /// </summary>
        private ManagementEventWatcher _logDetailsWatcher;
        #endregion

        private TunnelService()
        {
        }

        public static TunnelService GetInstance => _instance.Value;

        #region tunnel
        /// <summary>
        /// Opens the adapter (created if missing), sets its address, writes the whole configuration,
        /// brings it up and sets the routes.
        /// </summary>
        public Task<TunnelError> Start(TunnelConfig config)
        {
            // The native work runs off the caller's thread; the lock makes concurrent starts,
            // updates and stops run one after another.
            return Task.Run(() =>
            {
                lock (_lock)
                {
                    return StartLocked(config);
                }
            });
        }

        /// <summary>
        /// Applies a changed configuration to the running adapter. A new interface (address or key)
        /// rebuilds the adapter; TunnelReset takes it down and up, which drops the peers' sessions.
        /// Peers and routes are written in full every time.
        /// </summary>
        public Task<TunnelError> Update(TunnelConfig config)
        {
            return Task.Run(() =>
            {
                lock (_lock)
                {
                    _logService.LogInfo($"Update tunnel {config.Name} changes {config.Changed}");
                    // A missing adapter or an Interface change rebuilds from scratch: the old
                    // adapter is closed and StartLocked opens or creates one, then sets the
                    // addresses again.
                    if (_adapter == IntPtr.Zero || (config.Changed & TunnelConfig.Changes.Interface) != 0)
                    {
                        StopLocked(closeAdapter: true);
                        return StartLocked(config);
                    }
                    if ((config.Changed & TunnelConfig.Changes.TunnelReset) != 0)
                    {
                        // The result is not checked; Apply brings the adapter up again after
                        // writing the configuration.
                        WireGuardSetAdapterState(_adapter, WIREGUARD_ADAPTER_STATE_DOWN);
                    }
                    return Apply(config);
                }
            });
        }

        /// <summary>
        /// Removes the routes, puts IPv6 back and takes the adapter down; closing it also removes it.
        /// </summary>
        public Task<bool> Stop(bool closeAdapter)
        {
            return Task.Run(() =>
            {
                lock (_lock)
                {
                    return StopLocked(closeAdapter);
                }
            });
        }

        /// <summary>
        /// Replaces the exempted routes around the running tunnel.
        /// </summary>
        public TunnelError UpdateExempted(List<string> exempted)
        {
            lock (_lock)
            {
                // Before Start or after Stop there is nothing to route around.
                if (_config is null)
                {
                    return Error(ErrorCode.NotRunning, "Tunnel is not running");
                }
                // A null list becomes empty, which deletes every exempted route while the endpoint
                // routes stay.
                _config.Exempted = exempted ?? new List<string>();
                // Code is left at its default, Success.
                return SetAddedRoutes(_config) ? new TunnelError { Status = true } : Error(ErrorCode.RouteFailed, "Failed to set exempted routes");
            }
        }

        /// <summary>
        /// Bytes sent and received through all peers of the adapter holding this address; zero when
        /// no running adapter holds it.
        /// </summary>
        public static Task<TunnelConfig.Stats> Stats(string ip)
        {
            return Task.Run(() =>
            {
                var stats = new TunnelConfig.Stats();
                TunnelService service = GetInstance;
                lock (service._lock)
                {
                    if (service._config is null || !service._config.Interface.Addresses.Any(address => address.Split('/')[0] == ip?.Split('/')[0]))
                    {
                        return stats;
                    }
                    // When the driver read fails, the empty list leaves both counters at zero.
                    foreach (var peer in service.ReadConfiguration()?.Peers ?? new List<TunnelConfig.Peer>())
                    {
                        stats.RxBytes += peer.RxBytes;
                        stats.TxBytes += peer.TxBytes;
                    }
                }
                return stats;
            });
        }

        /// <summary>
        /// The adapter's configuration as the driver reports it (no private key), or "" when no
        /// adapter is open.
        /// </summary>
        public static string GetConfigAsString()
        {
            TunnelService service = GetInstance;
            lock (service._lock)
            {
                var config = service.ReadConfiguration();
                // The JSON has no private key because ReadConfiguration never fills one.
                return config is null ? "" : JsonSerializer.Serialize(config);
            }
        }

        /// <summary>
        /// True only when an adapter is open, its state reads as up and its LUID converts to an
        /// index. The checks run in that order and stop at the first that fails, so the index stays
        /// 0 unless the conversion is reached.
        /// </summary>
        public static bool IsTunnelInterfaceUp(out uint interfaceIndex)
        {
            interfaceIndex = 0;
            TunnelService service = GetInstance;
            lock (service._lock)
            {
                return service._adapter != IntPtr.Zero &&
                       WireGuardGetAdapterState(service._adapter, out int state) && state == WIREGUARD_ADAPTER_STATE_UP &&
                       ConvertInterfaceLuidToIndex(ref service._adapterLuid, out interfaceIndex) == 0;
            }
        }

        /// <summary>
        /// The interface of the best IPv4 default route that does not go through the tunnel.
        /// </summary>
        public static bool GetDirectInterface(out uint interfaceIndex)
        {
            var route = GetInstance.FindDirectRoute();
            // Zero when no route qualifies; the return value tells the two cases apart.
            interfaceIndex = route?.InterfaceIndex ?? 0;
            return route is not null;
        }

        public static List<string> GetAddedRoutes()
        {
            TunnelService service = GetInstance;
            lock (service._lock)
            {
                // A copy of the keys, so the caller's list does not change with later route work.
                return service._addedRoutes.Keys.ToList();
            }
        }

        public static void ClearAllAddedRoutes()
        {
            TunnelService service = GetInstance;
            lock (service._lock)
            {
                // Bringing the dictionary to an empty wanted set deletes every added route. Tunnel
                // routes and _config stay, so a later Apply or UpdateExempted adds them back.
                service.SetRoutes(service._addedRoutes, new Dictionary<string, MIB_IPFORWARD_ROW2>());
            }
        }

        /// <summary>
        /// Puts back the IPv6 default routes taken out while the tunnel carried the default route.
        /// </summary>
        public void RestoreIPv6()
        {
            lock (_lock)
            {
                foreach (var route in _removedIPv6Routes)
                {
                    // The foreach variable cannot be passed by ref, so each row is copied first.
                    var row = route;
                    uint result = CreateIpForwardEntry2(ref row);
                    // The result is only logged; the list is cleared below whatever the results
                    // were.
                    _logService.LogInfo($"Restore IPv6 route ::/0 via {ToText(row.NextHop)} if {row.InterfaceIndex} result {result}");
                }
                _removedIPv6Routes.Clear();
            }
        }

        public void RoutePrint()
        {
            // AF_UNSPEC reads IPv4 and IPv6 rows together.
            foreach (var row in ReadRouteTable(AF_UNSPEC))
            {
                _logService.LogInfo($"Route {ToText(row.DestinationPrefix.Prefix)}/{row.DestinationPrefix.PrefixLength} via {ToText(row.NextHop)} if {row.InterfaceIndex} metric {row.Metric}");
            }
        }

        private TunnelError StartLocked(TunnelConfig config)
        {
            _logService.LogInfo($"Start tunnel {config.Name} with {config.Peers.Count} peers");
            if (_adapter == IntPtr.Zero)
            {
                // An adapter left by an earlier run is taken over.
                _adapter = WireGuardOpenAdapter(config.Name);
                if (_adapter == IntPtr.Zero)
                {
                    // Only reached when no adapter of this name exists yet.
                    _adapter = WireGuardCreateAdapter(config.Name, TUNNEL_TYPE, IntPtr.Zero);
                }
                if (_adapter == IntPtr.Zero)
                {
                    return Error(ErrorCode.AdapterFailed, "Failed to create the adapter");
                }
                // The LUID ties the address rows and tunnel routes to the adapter and keeps it out
                // of the direct-route search.
                WireGuardGetAdapterLUID(_adapter, out _adapterLuid);
            }

            foreach (string address in config.Interface.Addresses)
            {
                // Addresses that TryParsePrefix rejects are skipped without an error.
                if (!TryParsePrefix(address.Split('/')[0], out var ip, out _))
                {
                    continue;
                }
                InitializeUnicastIpAddressEntry(out var row);
                row.Address = ToSockAddr(ip);
                row.InterfaceLuid = _adapterLuid;
                row.OnLinkPrefixLength = TryParsePrefix(address, out _, out byte length) ? length : (byte)32;
                uint result = CreateUnicastIpAddressEntry(ref row);
                // An existing address is accepted, so taking over an adapter from an earlier run
                // does not fail here.
                if (result != 0 && result != ERROR_OBJECT_ALREADY_EXISTS)
                {
                    return Error(ErrorCode.AddressFailed, $"Failed to set address {address}: {result}");
                }
            }
            // The address comes first, so the routes through the adapter find it.
            return Apply(config);
        }

        /// <summary>
        /// Writes the configuration, replacing all peers, brings the adapter up and sets the routes.
        /// </summary>
        private TunnelError Apply(TunnelConfig config)
        {
            byte[] blob;
            try
            {
                // Building can throw, for instance when an endpoint host does not resolve to an
                // IPv4 address, and becomes a ConfigurationFailed result.
                blob = BuildConfiguration(config);
            }
            catch (Exception e)
            {
                return Error(ErrorCode.ConfigurationFailed, e.Message);
            }
            if (!WireGuardSetConfiguration(_adapter, blob, (uint)blob.Length))
            {
                // The native error code is read straight after the failed call, before anything
                // else can overwrite it.
                return Error(ErrorCode.ConfigurationFailed, $"Failed to set the configuration: {Marshal.GetLastPInvokeError()}");
            }
            if (!WireGuardSetAdapterState(_adapter, WIREGUARD_ADAPTER_STATE_UP))
            {
                return Error(ErrorCode.AdapterFailed, $"Failed to bring the adapter up: {Marshal.GetLastPInvokeError()}");
            }
            _config = config;

            // A selective-traffic-steering tunnel keeps 0.0.0.0/0 in its peer's allowed IPs only:
            // the flow filters steer its ports, so it takes no default route.
            bool fullTunnel = !config.IsStsTunnel && config.Peers.Any(peer => peer.AllowedIPs.Contains(DEFAULT_ROUTE));
            if (fullTunnel)
            {
                RemoveIPv6DefaultRoutes();
            }
            else
            {
                // Going from a full tunnel to a split one brings the IPv6 default routes back.
                RestoreIPv6();
            }

            // The default route goes in as its two halves, which win over any default route of the
            // direct interface whatever the metrics.
            var tunnelRoutes = new Dictionary<string, MIB_IPFORWARD_ROW2>();
            foreach (string allowedIp in config.Peers.SelectMany(peer => peer.AllowedIPs).Where(allowedIp => fullTunnel || allowedIp != DEFAULT_ROUTE))
            {
                var routes = allowedIp == DEFAULT_ROUTE ? new[] { "0.0.0.0/1", "128.0.0.0/1" } : new[] { allowedIp };
                foreach (string route in routes)
                {
                    // IPAddress.Any as next hop makes the route on-link through the adapter.
                    AddRow(tunnelRoutes, route, _adapterLuid, IPAddress.Any);
                }
            }
            // The non-short-circuit | runs both route updates even when the first fails.
            if (!SetRoutes(_tunnelRoutes, tunnelRoutes) | !SetAddedRoutes(config))
            {
                return Error(ErrorCode.RouteFailed, "Failed to set the routes");
            }
            return new TunnelError { Status = true, Code = ErrorCode.Success };
        }

        private bool StopLocked(bool closeAdapter)
        {
            _logService.LogInfo($"Stop tunnel, close adapter {closeAdapter}");
            // The added routes go first, then the tunnel routes and IPv6. _config is cleared even
            // when no adapter is open.
            SetRoutes(_addedRoutes, new Dictionary<string, MIB_IPFORWARD_ROW2>());
            SetRoutes(_tunnelRoutes, new Dictionary<string, MIB_IPFORWARD_ROW2>());
            RestoreIPv6();
            _config = null;
            if (_adapter == IntPtr.Zero)
            {
                return true;
            }

            // Its result is returned, and the adapter is closed whether or not it went down.
            bool down = WireGuardSetAdapterState(_adapter, WIREGUARD_ADAPTER_STATE_DOWN);
            if (closeAdapter)
            {
                WireGuardCloseAdapter(_adapter);
                _adapter = IntPtr.Zero;
                _adapterLuid = 0;
            }
            return down;
        }

        /// <summary>
        /// Routes to the peers' endpoints and to the exempted networks through the gateway of the
        /// direct interface, so they bypass the tunnel.
        /// </summary>
        private bool SetAddedRoutes(TunnelConfig config)
        {
            // Built fresh on each call. Without a direct route it stays empty, so SetRoutes
            // deletes every earlier added route.
            var wanted = new Dictionary<string, MIB_IPFORWARD_ROW2>();
            var direct = FindDirectRoute();
            if (direct is null)
            {
                _logService.LogError("No direct default route, no routes are added around the tunnel");
            }
            else
            {
                // Each endpoint becomes a /32 route and the exempted networks follow.
                // ResolveEndpoint may do a DNS lookup here.
                foreach (string route in config.Peers.Select(peer => ResolveEndpoint(peer.Endpoint.Host) + "/32").Concat(config.Exempted))
                {
                    // The uint holds the address bytes as stored in the sockaddr. On a
                    // little-endian machine GetBytes returns them in that order, giving the
                    // gateway address.
                    AddRow(wanted, route, direct.Value.InterfaceLuid, new IPAddress(BitConverter.GetBytes(direct.Value.NextHop.V4AddressOrFlowInfo)));
                }
            }
            return SetRoutes(_addedRoutes, wanted);
        }

        /// <summary>
        /// Entries TryParsePrefix rejects are logged and dropped. Metric 0 leaves the interface
        /// metric to decide among equal prefixes.
        /// </summary>
        private void AddRow(Dictionary<string, MIB_IPFORWARD_ROW2> rows, string route, ulong interfaceLuid, IPAddress nextHop)
        {
            if (!TryParsePrefix(route, out var prefix, out byte length))
            {
                _logService.LogInfo($"Skip route {route}: not an IPv4 network");
                return;
            }
            InitializeIpForwardEntry(out var row);
            row.InterfaceLuid = interfaceLuid;
            row.DestinationPrefix.Prefix = ToSockAddr(prefix);
            row.DestinationPrefix.PrefixLength = length;
            row.NextHop = ToSockAddr(nextHop);
            row.Metric = 0;
            // The key uses the parsed form, so the same network listed twice, for example one
            // endpoint shared by two peers, gives one row, the last one written.
            rows[$"{prefix}/{length}"] = row;
        }

        /// <summary>
        /// Brings the routes in <paramref name="current"/> to <paramref name="wanted"/>: removes those
        /// no longer wanted or now through another interface or gateway, adds the missing ones.
        /// </summary>
        private bool SetRoutes(Dictionary<string, MIB_IPFORWARD_ROW2> current, Dictionary<string, MIB_IPFORWARD_ROW2> wanted)
        {
            // Two passes. With current holding A via gateway 1 and wanted holding A via gateway 2,
            // the first pass deletes A and the second adds it back. ToList allows removal while
            // iterating.
            bool ok = true;
            foreach (var (route, row) in current.ToList())
            {
                if (wanted.TryGetValue(route, out var next) && next.InterfaceLuid == row.InterfaceLuid &&
                    next.NextHop.V4AddressOrFlowInfo == row.NextHop.V4AddressOrFlowInfo)
                {
                    continue;
                }
                var old = row;
                // The delete result is only logged; the route leaves the dictionary either way.
                uint result = DeleteIpForwardEntry2(ref old);
                _logService.LogInfo($"Delete route {route} result {result}");
                current.Remove(route);
            }
            foreach (var (route, row) in wanted)
            {
                // Routes kept in the first pass are not created again.
                if (current.ContainsKey(route))
                {
                    continue;
                }
                var added = row;
                uint result = CreateIpForwardEntry2(ref added);
                _logService.LogInfo($"Add route {route} via {ToText(row.NextHop)} result {result}");
                // A route that already existed is taken as owned and will be deleted when it is no
                // longer wanted.
                if (result == 0 || result == ERROR_OBJECT_ALREADY_EXISTS)
                {
                    current[route] = added;
                }
                else
                {
                    // A failed route is not recorded, so the next call tries to add it again.
                    ok = false;
                }
            }
            return ok;
        }

        private void RemoveIPv6DefaultRoutes()
        {
            // Only IPv6 default routes on other interfaces are taken; any on the tunnel adapter
            // stay.
            foreach (var route in ReadRouteTable(AF_INET6).Where(row => row.DestinationPrefix.PrefixLength == 0 && row.InterfaceLuid != _adapterLuid))
            {
                var row = route;
                uint result = DeleteIpForwardEntry2(ref row);
                _logService.LogInfo($"Remove IPv6 route ::/0 via {ToText(row.NextHop)} if {row.InterfaceIndex} result {result}");
                if (result == 0)
                {
                    _removedIPv6Routes.Add(route);
                }
            }
        }

        private MIB_IPFORWARD_ROW2? FindDirectRoute()
        {
            ulong tunnelLuid = _adapterLuid;
            // The lowest route metric wins; interface metrics are not added in. The tunnel's /1
            // halves never qualify because only prefix length 0 is searched.
            return ReadRouteTable(AF_INET)
                .Where(row => row.DestinationPrefix.PrefixLength == 0 && (tunnelLuid == 0 || row.InterfaceLuid != tunnelLuid))
                .OrderBy(row => row.Metric)
                .Cast<MIB_IPFORWARD_ROW2?>()
                .FirstOrDefault();
        }

        private static string ResolveEndpoint(string host)
        {
            // A literal address is normalized to text. A host name takes its first IPv4 DNS
            // answer, and First throws when there is none.
            return IPAddress.TryParse(host, out var address)
                ? address.ToString()
                : System.Net.Dns.GetHostAddresses(host).First(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToString();
        }

        /// <summary>
        /// WIREGUARD_INTERFACE followed by each WIREGUARD_PEER and its WIREGUARD_ALLOWED_IP entries.
        /// </summary>
        private static unsafe byte[] BuildConfiguration(TunnelConfig config)
        {
            // Allowed IPs that TryParsePrefix rejects are dropped before sizing, so the counts
            // written match the entries laid out. The default tuple has a null address, which the
            // Where removes.
            var allowedIps = config.Peers.Select(peer => peer.AllowedIPs
                .Select(route => TryParsePrefix(route, out var address, out byte length) ? (address, length) : default)
                .Where(entry => entry.address is not null).ToList()).ToList();
            // Two peers with three and one allowed IPs give sizeof(interface) + 2 * sizeof(peer) +
            // 4 * sizeof(allowed IP) bytes.
            var blob = new byte[sizeof(WIREGUARD_INTERFACE) + config.Peers.Count * sizeof(WIREGUARD_PEER) +
                                allowedIps.Sum(list => list.Count) * sizeof(WIREGUARD_ALLOWED_IP)];
            fixed (byte* start = blob)
            {
                var iface = (WIREGUARD_INTERFACE*)start;
                // REPLACE_PEERS makes the driver drop any peer not in this blob.
                iface->Flags = WIREGUARD_INTERFACE_HAS_PRIVATE_KEY | WIREGUARD_INTERFACE_REPLACE_PEERS |
                               (config.Interface.ListenPort > 0 ? WIREGUARD_INTERFACE_HAS_LISTEN_PORT : 0);
                iface->ListenPort = (ushort)config.Interface.ListenPort;
                // A null key leaves the field as the new array left it.
                CopyKey(config.Interface._privateKey, iface->PrivateKey);
                iface->PeersCount = (uint)config.Peers.Count;

                byte* next = start + sizeof(WIREGUARD_INTERFACE);
                for (int i = 0; i < config.Peers.Count; i++)
                {
                    var source = config.Peers[i];
                    var peer = (WIREGUARD_PEER*)next;
                    // Each peer replaces its allowed IPs; keepalive and preshared key are flagged
                    // only when given.
                    peer->Flags = WIREGUARD_PEER_HAS_PUBLIC_KEY | WIREGUARD_PEER_HAS_ENDPOINT | WIREGUARD_PEER_REPLACE_ALLOWED_IPS |
                                  (source.PersistentKeepalive > 0 ? WIREGUARD_PEER_HAS_PERSISTENT_KEEPALIVE : 0) |
                                  (source.PresharedKey is not null ? WIREGUARD_PEER_HAS_PRESHARED_KEY : 0);
                    CopyKey(source._publicKey, peer->PublicKey);
                    CopyKey(TunnelConfig.IntToByte(source.PresharedKey), peer->PresharedKey);
                    peer->PersistentKeepalive = (ushort)source.PersistentKeepalive;
                    // The endpoint is resolved here for the blob and separately in SetAddedRoutes
                    // for the bypass route.
                    peer->Endpoint = ToSockAddr(IPAddress.Parse(ResolveEndpoint(source.Endpoint.Host)), source.Endpoint.Port);
                    peer->AllowedIPsCount = (uint)allowedIps[i].Count;
                    next += sizeof(WIREGUARD_PEER);

                    // Allowed-IP entries must follow their own peer directly, since the driver
                    // walks the blob in this order.
                    foreach (var (address, length) in allowedIps[i])
                    {
                        var allowed = (WIREGUARD_ALLOWED_IP*)next;
                        // Four address bytes, matching the AF_INET family written next.
                        address.GetAddressBytes().CopyTo(new Span<byte>(allowed->Address, 4));
                        allowed->AddressFamily = AF_INET;
                        allowed->Cidr = length;
                        next += sizeof(WIREGUARD_ALLOWED_IP);
                    }
                }
            }
            return blob;
        }

        private static unsafe void CopyKey(byte[] key, byte* target)
        {
            // At most KeyLength bytes are copied; a shorter key fills only the start of the field,
            // and a null key copies nothing.
            key?.AsSpan(0, Math.Min(key.Length, TunnelConfig.KeyLength)).CopyTo(new Span<byte>(target, TunnelConfig.KeyLength));
        }

        /// <summary>
        /// The adapter's configuration with the peers' endpoints, counters, last handshakes and allowed
        /// IPs, as the driver reports it; null when no adapter is open or the driver fails.
        /// </summary>
        private unsafe TunnelConfig ReadConfiguration()
        {
            if (_adapter == IntPtr.Zero)
            {
                return null;
            }
            // Starts at the header size. On ERROR_MORE_DATA the driver sets bytes to the size it
            // needs, and the loop allocates again.
            uint bytes = (uint)sizeof(WIREGUARD_INTERFACE);
            byte[] blob;
            do
            {
                blob = new byte[bytes];
                if (WireGuardGetConfiguration(_adapter, blob, ref bytes))
                {
                    break;
                }
                if (Marshal.GetLastPInvokeError() != ERROR_MORE_DATA)
                {
                    // Any other error ends the read with null.
                    return null;
                }
            } while (true);

            // Name, STS flag, exempted list and addresses are not in the blob, so they come from
            // _config. No private key is read.
            var config = new TunnelConfig { Name = _config?.Name, IsStsTunnel = _config?.IsStsTunnel ?? false, Exempted = _config?.Exempted ?? new List<string>() };
            fixed (byte* start = blob)
            {
                var iface = (WIREGUARD_INTERFACE*)start;
                config.Interface.ListenPort = iface->ListenPort;
                config.Interface.Addresses = _config?.Interface.Addresses ?? new List<string>();
                byte* next = start + sizeof(WIREGUARD_INTERFACE);
                // Peers and their allowed IPs are read in the same order BuildConfiguration lays
                // them out.
                for (int i = 0; i < iface->PeersCount; i++)
                {
                    var peer = (WIREGUARD_PEER*)next;
                    var read = new TunnelConfig.Peer
                    {
                        _publicKey = new ReadOnlySpan<byte>(peer->PublicKey, TunnelConfig.KeyLength).ToArray(),
                        Endpoint = new TunnelConfig.Endpoint
                        {
                            Host = ToText(peer->Endpoint),
                            Port = (ushort)IPAddress.NetworkToHostOrder((short)peer->Endpoint.Port)
                        },
                        PersistentKeepalive = peer->PersistentKeepalive,
                        RxBytes = peer->RxBytes,
                        TxBytes = peer->TxBytes,
                        LastHandshakeTime = (long)peer->LastHandshake
                    };
                    next += sizeof(WIREGUARD_PEER);
                    for (int j = 0; j < peer->AllowedIPsCount; j++)
                    {
                        var allowed = (WIREGUARD_ALLOWED_IP*)next;
                        // The family sets the address length: 16 bytes for IPv6, 4 otherwise.
                        read.AllowedIPs.Add($"{new IPAddress(new ReadOnlySpan<byte>(allowed->Address, allowed->AddressFamily == AF_INET6 ? 16 : 4))}/{allowed->Cidr}");
                        next += sizeof(WIREGUARD_ALLOWED_IP);
                    }
                    config.Peers.Add(read);
                }
            }
            return config;
        }

        private TunnelError Error(ErrorCode code, string message)
        {
            // Every failure result is also logged with its code.
            _logService.LogError($"Tunnel error {code}: {message}");
            return new TunnelError { Status = false, Code = code, Message = message };
        }
        #endregion

        #region keys
        /// <summary>
        /// A new X25519 (WireGuard) key pair.
        /// </summary>
        public static TunnelConfig.KeyPair GenerateKeyPair()
        {
            // A key generated from SecureRandom; KeyPair takes the public key first, then the
            // private.
            var privateKey = new X25519PrivateKeyParameters(new SecureRandom());
            return new TunnelConfig.KeyPair(privateKey.GeneratePublicKey().GetEncoded(), privateKey.GetEncoded());
        }
        #endregion

        #region log details
        /// <summary>
        /// Whether the UI switched on detailed logs (HKLM DWORD IsGetLogDetails = 1).
        /// </summary>
        public static bool IsGetLogDetails()
        {
            // Only the text "1" counts; any other value or a missing one gives false.
            return _registryService.LoadFromRegistry(TamperProofingManager.SytevikClientRegistryInfo.REGISTRY_PATH, LOG_DETAILS_VALUE) == "1";
        }

        /// <summary>
        /// Calls the handler whenever the IsGetLogDetails value changes (WMI registry event).
        /// </summary>
        public void RegisterIsGetLogDetailsChange(EventArrivedEventHandler handler)
        {
            try
            {
                // WQL needs each backslash of the key path escaped.
                string keyPath = TamperProofingManager.SytevikClientRegistryInfo.REGISTRY_PATH.Replace(@"\", @"\\");
                // The watcher is created once. Each call adds the handler and starts it again.
                _logDetailsWatcher ??= new ManagementEventWatcher(new WqlEventQuery(
                    $"SELECT * FROM RegistryValueChangeEvent WHERE Hive = 'HKEY_LOCAL_MACHINE' AND KeyPath = '{keyPath}' AND ValueName = '{LOG_DETAILS_VALUE}'"));
                _logDetailsWatcher.EventArrived += handler;
                _logDetailsWatcher.Start();
            }
            catch (Exception ex)
            {
                _logService.LogError("An error occurred while trying to receive an event: " + ex.Message);
            }
        }

        public void UnRegisterIsGetLogDetailsChange(EventArrivedEventHandler handler)
        {
            try
            {
                if (_logDetailsWatcher is not null)
                {
                    _logDetailsWatcher.EventArrived -= handler;
                    // Stopping halts events for every handler still attached, not only the one
                    // removed.
                    _logDetailsWatcher.Stop();
                }
            }
            catch (Exception ex)
            {
                _logService.LogError("An error occurred while trying to stop the event: " + ex.Message);
            }
        }
        #endregion

        #region carrier NAT
        /// <summary>
        /// numOfNat free carrier NAT addresses, reserved (each for itself) when asked; null when the
        /// pool cannot give that many.
        /// </summary>
        public List<string> FindFreeCarrierNatIp(int numOfNat, bool reserve)
        {
            // A lock apart from _lock, so pool calls do not wait for route work.
            lock (_cnatAddresses)
            {
                var free = new List<string>();
                for (uint address = CNAT_FIRST; address <= CNAT_LAST && free.Count < numOfNat; address++)
                {
                    // The cast to int is safe since CNAT_LAST is below int.MaxValue.
                    // HostToNetworkOrder puts the bytes in address order: 0x64400001 gives
                    // 100.64.0.1.
                    string ip = new IPAddress(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)address))).ToString();
                    if (!_cnatAddresses.ContainsKey(ip))
                    {
                        free.Add(ip);
                    }
                }
                // numOfNat 0 or less returns an empty list, not null.
                if (free.Count < numOfNat)
                {
                    _logService.LogError($"Only {free.Count} of {numOfNat} carrier nat addresses are free");
                    return null;
                }
                if (reserve)
                {
                    // A reserved address maps to itself until it is given a real address.
                    free.ForEach(ip => _cnatAddresses[ip] = ip);
                }
                return free;
            }
        }

        /// <summary>
        /// One free carrier NAT address for each server, reserved for it, in the same order.
        /// </summary>
        public List<string> FindFreeCarrierNatIp(List<string> servers)
        {
            if (servers is null)
            {
                return null;
            }
            lock (_cnatAddresses)
            {
                // The outer lock is re-entrant with the inner one, so no other caller can take
                // these addresses between finding and reserving them.
                var free = FindFreeCarrierNatIp(servers.Count, reserve: false);
                for (int i = 0; free is not null && i < free.Count; i++)
                {
                    // Address i goes to server i, keeping the servers' order.
                    _cnatAddresses[free[i]] = servers[i];
                }
                return free;
            }
        }

        /// <summary>
        /// Reserves cnatAddress for realAddress. Fails when it is reserved for another address, unless
        /// replace is set.
        /// </summary>
        public bool TryAllocateCnatAddress(string cnatAddress, string realAddress, bool replace = false)
        {
            lock (_cnatAddresses)
            {
                // Reserving again for the same real address succeeds; replace overrides a
                // different owner.
                if (_cnatAddresses.TryGetValue(cnatAddress, out var current) && current != realAddress && !replace)
                {
                    _logService.LogInfo($"Carrier nat address {cnatAddress} is in use for {current}");
                    return false;
                }
                _cnatAddresses[cnatAddress] = realAddress;
                return true;
            }
        }

        public void FreeCnatAddress(string cnatAddress)
        {
            lock (_cnatAddresses)
            {
                // Freeing an address that is not reserved does nothing.
                _cnatAddresses.Remove(cnatAddress);
            }
        }

        /// <summary>
        /// Reserves again the local DNS server addresses that the saved flows use.
        /// </summary>
        public void ReAllocateCnatList(FlowData flowData)
        {
            foreach (var flow in flowData?.applicationFlowInfo?.Values ?? Enumerable.Empty<ApplicationFlowInfo>())
            {
                var dnsInfo = flow.DnsInfoInUse;
                // Pairs are taken by index up to the shorter list; with 2 local servers and 3
                // servers, 2 pairs are reserved. Null info or lists skip the flow.
                for (int i = 0; dnsInfo?.localDnsServers is not null && dnsInfo.servers is not null &&
                                i < Math.Min(dnsInfo.localDnsServers.Count, dnsInfo.servers.Count); i++)
                {
                    // replace is false, so an address already held for another server stays with
                    // it and only an error is logged.
                    if (!TryAllocateCnatAddress(dnsInfo.localDnsServers[i], dnsInfo.servers[i]))
                    {
                        _logService.LogError($"Failed to reallocate {dnsInfo.localDnsServers[i]} for {dnsInfo.servers[i]}");
                    }
                }
            }
        }
        #endregion
    }
}
