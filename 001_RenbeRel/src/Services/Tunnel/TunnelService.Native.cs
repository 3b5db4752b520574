/*
 * Declares the native side of the tunnel service: the wireguard.dll calls that create, configure
 * and switch a WireGuard adapter, and the iphlpapi.dll calls for routes and addresses. The C#
 * copies of their structures must match the C layout byte for byte, in both size and field
 * offsets. The conversion helpers turn IPAddress values into SOCKADDR_INET and back, normalise
 * IPv4 route text, and copy the forwarding table into managed rows before freeing it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;

namespace RenbeRel.Services.Tunnel
{
    /// <summary>
    /// The C API of the WireGuard NT driver (wireguard.dll) and the IP helper functions (iphlpapi.dll)
    /// that the tunnel uses, with their structures laid out as in wireguard.h and netioapi.h.
    /// </summary>
    public sealed partial class TunnelService
    {
        #region private const
        private const ushort AF_UNSPEC = 0;
        private const ushort AF_INET = 2;
        private const ushort AF_INET6 = 23;
        /// <summary>
        /// Win32 error codes. ERROR_MORE_DATA is the last error WireGuardGetConfiguration leaves
        /// when the buffer is too small. ERROR_OBJECT_ALREADY_EXISTS is a uint, like the results of
        /// the iphlpapi imports.
        /// </summary>
        private const int ERROR_MORE_DATA = 234;
        private const uint ERROR_OBJECT_ALREADY_EXISTS = 5010;

        private const int WIREGUARD_ADAPTER_STATE_DOWN = 0;
        private const int WIREGUARD_ADAPTER_STATE_UP = 1;

        /// <summary>
        /// Bits of WIREGUARD_PEER.Flags that tell the driver which peer fields to apply.
        /// REPLACE_ALLOWED_IPS replaces the peer's allowed IPs with the ones that follow it,
        /// instead of adding to them.
        /// </summary>
        private const uint WIREGUARD_PEER_HAS_PUBLIC_KEY = 1 << 0;
        private const uint WIREGUARD_PEER_HAS_PRESHARED_KEY = 1 << 1;
        private const uint WIREGUARD_PEER_HAS_PERSISTENT_KEEPALIVE = 1 << 2;
        private const uint WIREGUARD_PEER_HAS_ENDPOINT = 1 << 3;
        private const uint WIREGUARD_PEER_REPLACE_ALLOWED_IPS = 1 << 5;

        /// <summary>
        /// Bits of WIREGUARD_INTERFACE.Flags. REPLACE_PEERS makes the driver drop peers that the
        /// new configuration does not list.
        /// </summary>
        private const uint WIREGUARD_INTERFACE_HAS_PRIVATE_KEY = 1 << 1;
        private const uint WIREGUARD_INTERFACE_HAS_LISTEN_PORT = 1 << 2;
        private const uint WIREGUARD_INTERFACE_REPLACE_PEERS = 1 << 3;
        #endregion

        #region structures
        /// <summary>
        /// SOCKADDR_INET, 28 bytes: family, port (network order), then the IPv4 address, or the IPv6
        /// flow info, address and scope id.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private unsafe struct SOCKADDR_INET
        {
            public ushort Family;
            public ushort Port;
            /// <summary>
            /// A union in C: the IPv4 address for AF_INET or the flow info for AF_INET6, both at
            /// offset 4.
            /// </summary>
            public uint V4AddressOrFlowInfo;
            /// <summary>
            /// Offset 8, read only for AF_INET6; for IPv4 these bytes are the zero padding of
            /// sockaddr_in.
            /// </summary>
            public fixed byte V6Address[16];
            public uint ScopeId;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct IP_ADDRESS_PREFIX
        {
            public SOCKADDR_INET Prefix;
            public byte PrefixLength;
        }

        /// <summary>
        /// One route of the IP forwarding table, 104 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_IPFORWARD_ROW2
        {
            public ulong InterfaceLuid;
            public uint InterfaceIndex;
            /// <summary>
            /// Worked offsets: luid at 0, index at 8, destination from 12 to 44, next hop from 44
            /// to 72. SitePrefixLength at 72 is padded so ValidLifetime starts at 76, and Origin
            /// ends at 104.
            /// </summary>
            public IP_ADDRESS_PREFIX DestinationPrefix;
            public SOCKADDR_INET NextHop;
            public byte SitePrefixLength;
            public uint ValidLifetime;
            public uint PreferredLifetime;
            public uint Metric;
            public int Protocol;
            public byte Loopback;
            public byte AutoconfigureAddress;
            public byte Publish;
            public byte Immortal;
            public uint Age;
            public int Origin;
        }

        /// <summary>
        /// One unicast address of an interface, 80 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_UNICASTIPADDRESS_ROW
        {
            public SOCKADDR_INET Address;
            /// <summary>
            /// Address's 28 bytes are padded to 32 so the 8-byte InterfaceLuid is aligned. DadState
            /// at 64 and CreationTimeStamp at 72 bring the row to 80 bytes.
            /// </summary>
            public ulong InterfaceLuid;
            public uint InterfaceIndex;
            public int PrefixOrigin;
            public int SuffixOrigin;
            public uint ValidLifetime;
            public uint PreferredLifetime;
            public byte OnLinkPrefixLength;
            public byte SkipAsSource;
            public int DadState;
            public uint ScopeId;
            public long CreationTimeStamp;
        }

        /// <summary>
        /// WIREGUARD_INTERFACE, 80 bytes (ALIGNED(8)); PeersCount WIREGUARD_PEER follow it.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 80)]
        private unsafe struct WIREGUARD_INTERFACE
        {
            [FieldOffset(0)] public uint Flags;
            [FieldOffset(4)] public ushort ListenPort;
            /// <summary>
            /// Explicit offsets copy the C packing: the keys at 6 and 38 end at 70, and PeersCount
            /// is aligned up to 72. Its 76 bytes are rounded to 80, where the first peer starts.
            /// </summary>
            [FieldOffset(6)] public fixed byte PrivateKey[32];
            [FieldOffset(38)] public fixed byte PublicKey[32];
            [FieldOffset(72)] public uint PeersCount;
        }

        /// <summary>
        /// WIREGUARD_PEER, 136 bytes (ALIGNED(8)); AllowedIPsCount WIREGUARD_ALLOWED_IP follow it.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 136)]
        private unsafe struct WIREGUARD_PEER
        {
            [FieldOffset(0)] public uint Flags;
            [FieldOffset(4)] public uint Reserved;
            [FieldOffset(8)] public fixed byte PublicKey[32];
            [FieldOffset(40)] public fixed byte PresharedKey[32];
            /// <summary>
            /// Two bytes at 72, after which Endpoint is aligned up to 76. AllowedIPsCount ends at
            /// 132 and is padded to 136.
            /// </summary>
            [FieldOffset(72)] public ushort PersistentKeepalive;
            [FieldOffset(76)] public SOCKADDR_INET Endpoint;
            [FieldOffset(104)] public ulong TxBytes;
            [FieldOffset(112)] public ulong RxBytes;
            [FieldOffset(120)] public ulong LastHandshake;
            [FieldOffset(128)] public uint AllowedIPsCount;
        }

        /// <summary>
        /// WIREGUARD_ALLOWED_IP, 24 bytes (ALIGNED(8)).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        private unsafe struct WIREGUARD_ALLOWED_IP
        {
            /// <summary>
            /// Holds an IPv4 address in its first 4 bytes or an IPv6 address in all 16, told apart
            /// by AddressFamily.
            /// </summary>
            [FieldOffset(0)] public fixed byte Address[16];
            [FieldOffset(16)] public ushort AddressFamily;
            [FieldOffset(18)] public byte Cidr;
        }
        #endregion

        #region DllImport
        /// <summary>
        /// Unicode marshalling matches the wide-string parameters. A null pointer comes back on
        /// failure, and SetLastError lets Marshal.GetLastWin32Error read why.
        /// </summary>
        [DllImport("wireguard.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr WireGuardCreateAdapter(string name, string tunnelType, IntPtr requestedGuid);

        [DllImport("wireguard.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr WireGuardOpenAdapter(string name);

        [DllImport("wireguard.dll")]
        private static extern void WireGuardCloseAdapter(IntPtr adapter);

        [DllImport("wireguard.dll")]
        private static extern void WireGuardGetAdapterLUID(IntPtr adapter, out ulong luid);

        /// <summary>
        /// These return a Win32 BOOL, which the default bool marshalling reads as 4 bytes.
        /// </summary>
        [DllImport("wireguard.dll", SetLastError = true)]
        private static extern bool WireGuardSetAdapterState(IntPtr adapter, int state);

        [DllImport("wireguard.dll", SetLastError = true)]
        private static extern bool WireGuardGetAdapterState(IntPtr adapter, out int state);

        /// <summary>
        /// config is the interface structure followed by each peer and its allowed IPs; bytes is
        /// the total length.
        /// </summary>
        [DllImport("wireguard.dll", SetLastError = true)]
        private static extern bool WireGuardSetConfiguration(IntPtr adapter, byte[] config, uint bytes);

        /// <summary>
        /// bytes goes in as the buffer size and comes back as the size written, or as the size
        /// needed along with ERROR_MORE_DATA.
        /// </summary>
        [DllImport("wireguard.dll", SetLastError = true)]
        private static extern bool WireGuardGetConfiguration(IntPtr adapter, byte[] config, ref uint bytes);

        [DllImport("iphlpapi.dll")]
        private static extern void InitializeIpForwardEntry(out MIB_IPFORWARD_ROW2 row);

        /// <summary>
        /// The iphlpapi calls return 0 on success and a Win32 error code otherwise.
        /// </summary>
        [DllImport("iphlpapi.dll")]
        private static extern uint CreateIpForwardEntry2(ref MIB_IPFORWARD_ROW2 row);

        [DllImport("iphlpapi.dll")]
        private static extern uint DeleteIpForwardEntry2(ref MIB_IPFORWARD_ROW2 row);

        [DllImport("iphlpapi.dll")]
        private static extern uint GetIpForwardTable2(ushort family, out IntPtr table);

        [DllImport("iphlpapi.dll")]
        private static extern void FreeMibTable(IntPtr memory);

        [DllImport("iphlpapi.dll")]
        private static extern void InitializeUnicastIpAddressEntry(out MIB_UNICASTIPADDRESS_ROW row);

        [DllImport("iphlpapi.dll")]
        private static extern uint CreateUnicastIpAddressEntry(ref MIB_UNICASTIPADDRESS_ROW row);

        [DllImport("iphlpapi.dll")]
        private static extern uint ConvertInterfaceLuidToIndex(ref ulong luid, out uint index);
        #endregion

        #region conversions
        private static SOCKADDR_INET ToSockAddr(IPAddress address, ushort port = 0)
        {
            return new SOCKADDR_INET
            {
                Family = AF_INET,
                Port = (ushort)IPAddress.HostToNetworkOrder((short)port),
                // The address bytes are kept in network order, as they are in memory.
                V4AddressOrFlowInfo = BitConverter.ToUInt32(address.GetAddressBytes(), 0)
            };
        }

        /// <summary>
        /// Reverses ToSockAddr: GetBytes returns the uint's memory bytes, which are the IPv4
        /// address in network order. AF_INET6 reads the 16-byte address instead.
        /// </summary>
        private static unsafe string ToText(SOCKADDR_INET address)
        {
            if (address.Family == AF_INET6)
            {
                return new IPAddress(new ReadOnlySpan<byte>(address.V6Address, 16)).ToString();
            }
            return new IPAddress(BitConverter.GetBytes(address.V4AddressOrFlowInfo)).ToString();
        }

        /// <summary>
        /// Parses an IPv4 route "a.b.c.d/n" (or a bare address as /32) with the host bits cleared,
        /// so the text is the route's key.
        /// </summary>
        private static bool TryParsePrefix(string route, out IPAddress address, out byte length)
        {
            address = null;
            length = 32;
            string[] parts = route.Trim().Split('/');
            if (!IPAddress.TryParse(parts[0], out var parsed) || parsed.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
                parts.Length > 2 || (parts.Length == 2 && (!byte.TryParse(parts[1], out length) || length > 32)))
            {
                return false;
            }
            uint mask = length == 0 ? 0 : uint.MaxValue << (32 - length);
            uint value = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(parsed.GetAddressBytes(), 0)) & mask;
            address = new IPAddress(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)value)));
            return true;
        }

        /// <summary>
        /// Reads the IP forwarding table of one address family (AF_UNSPEC for both).
        /// </summary>
        private static unsafe List<MIB_IPFORWARD_ROW2> ReadRouteTable(ushort family)
        {
            var rows = new List<MIB_IPFORWARD_ROW2>();
            // A non-zero result gives an empty list, the same as a table with no rows.
            if (GetIpForwardTable2(family, out IntPtr table) != 0)
            {
                return rows;
            }
            // MIB_IPFORWARD_TABLE2: ULONG NumEntries, then the rows from offset 8.
            uint count = *(uint*)table;
            var first = (MIB_IPFORWARD_ROW2*)((byte*)table + 8);
            for (int i = 0; i < count; i++)
            {
                // Each row is copied by value into the list, so the rows stay valid after
                // FreeMibTable releases the native table.
                rows.Add(first[i]);
            }
            FreeMibTable(table);
            return rows;
        }
        #endregion
    }
}
