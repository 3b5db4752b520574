using System;
using System.Runtime.InteropServices;
using System.Threading;
using RenbeRel.Models;

namespace RenbeRel.Services
{
    public partial class FlowService
    {
        #region Driver structures
        // Marshalled sequentially with natural alignment; the flow driver reads the same layouts.
        // The completions are told apart by size alone: EventMsg is 2056 bytes, EventStat 88 and
        // Buffer 24.
        private const int MAX_DNS_DOMAIN_LENGTH = 100;
        private const int EVENT_MSG_SIZE = 2 * sizeof(uint) + MAX_EVENT_MSG_LENGTH;
        private const int EVENT_STAT_SIZE = 88;
        private const int BUFFER_SIZE = 24;

        /// <summary>
        /// Protocols of a destination; the value is the IP protocol number, except IPv4, which
        /// marks an exempted network.
        /// </summary>
        private enum PROTOCOL_TYPE : byte
        {
            ICMP = 1,
            IPv4 = 4,
            TCP = 6,
            UDP = 17,
            UDPLite = 136
        }

        private enum FLOW_CONTEXT_TYPE : uint
        {
            MPA_FLOW,
            DNS_FLOW,
            TS_FLOW
        }

        /// <summary>
        /// One destination of a flow context. Addresses are host-order numbers; addressEnd is set
        /// for a range, subnet is the prefix length. flags is 1 for a TS destination and 16 for an
        /// exempted network.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct EndPoint
        {
            public uint address;
            public uint addressEnd;
            public ushort subnet;
            public ushort port;
            public ushort portEnd;
            public PROTOCOL_TYPE protocol;
            public uint flags;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Domain
        {
            /// <summary>ASCII name, zero padded.</summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_DNS_DOMAIN_LENGTH)]
            public byte[] domain;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct DnsConfig
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_DNS_DOMAINS)]
            public Domain[] domains;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_DNS_SERVER)]
            public uint[] servers;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_DNS_SERVER)]
            public uint[] localServerAddress;
        }

        /// <summary>
        /// Head of the provider-context blob; numDestinations EndPoint records follow it.
        /// initialSessionEnd is in seconds since the Unix epoch.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FlowContext
        {
            public FLOW_CONTEXT_TYPE type;
            public Guid sytevikAppId;
            public ulong tenantId;
            public uint vpnAddress;
            public uint vpnMtu;
            public ulong initialSessionEnd;
            public uint bindAddress;
            public ushort numDestinations;
            public DnsConfig dnsConfig;
            [MarshalAs(UnmanagedType.U1)]
            public bool IsApplicable;
            public uint mscProcessId;
        }

        /// <summary>Session end of one application, sent with and returned by the session IOCTL.</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Buffer
        {
            public Guid appId;
            public ulong sessionTime;
        }

        /// <summary>A driver log line: length UTF-8 bytes of text.</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct EventMsg
        {
            public uint eventSequence;
            public uint length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_EVENT_MSG_LENGTH)]
            public byte[] bytes;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FlowTuple
        {
            public uint localAddress;
            public ushort localPort;
            public uint remoteAddress;
            public ushort remotePort;
            public byte protocol;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PacketCount
        {
            public ulong dropped;
            public ulong discarded;
            public ulong error;
            public ulong sent;
            public ulong received;
            public ulong lastSendTime;
        }

        /// <summary>The counters of one flow of an application.</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct EventStat
        {
            public uint eventSequence;
            public Guid appId;
            public FlowTuple flowTuple;
            public PacketCount packetCount;
        }

        /// <summary>
        /// One block of unmanaged memory per pended request: the OVERLAPPED the completion port
        /// hands back, followed by the output buffer the driver fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct OvlWrapper
        {
            public NativeOverlapped Overlapped;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = BUFFER_SIZE)]
            public byte[] ReturnedSequence;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct OvlEventWrapper
        {
            public NativeOverlapped Overlapped;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = EVENT_MSG_SIZE)]
            public byte[] ReturnedSequence;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct OvlStatWrapper
        {
            public NativeOverlapped Overlapped;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = EVENT_STAT_SIZE)]
            public byte[] ReturnedSequence;
        }
        #endregion

        #region Driver messages
        public enum IoctlMessageType
        {
            CloseDevie,
            SessionInformation,
            AppInfo,
            SessionExpiration
        }

        /// <summary>A request to the flow driver; data names the application and its session.</summary>
        public class IoctlMessage
        {
            public IoctlMessageType type { get; set; }
            public ApplicationFlowInfo data { get; set; }
        }
        #endregion

        #region Access control (advapi32)
        [StructLayout(LayoutKind.Sequential)]
        private struct TRUSTEE
        {
            public IntPtr pMultipleTrustee;
            public uint MultipleTrusteeOperation;
            public uint TrusteeForm;
            public uint TrusteeType;
            public IntPtr ptstrName;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct EXPLICIT_ACCESS
        {
            public uint grfAccessPermissions;
            public uint grfAccessMode;
            public uint grfInheritance;
            public TRUSTEE Trustee;
        }

        private enum AceRights : uint
        {
            DELETE = 0x00010000,
            WRITE_DAC = 0x00040000,
            WRITE_OWNER = 0x00080000
        }

        private enum ACCESS_MODE : uint
        {
            GRANT_ACCESS = 1,
            DENY_ACCESS = 3
        }

        private enum ACE_FLAGS : uint
        {
            NO_INHERITANCE = 0
        }

        private enum MULTIPLE_TRUSTEE_OPERATION : uint
        {
            NO_MULTIPLE_TRUSTEE = 0
        }

        private enum TRUSTEE_FORM : uint
        {
            TRUSTEE_IS_SID = 0
        }

        private enum TRUSTEE_TYPE : uint
        {
            TRUSTEE_IS_WELL_KNOWN_GROUP = 5
        }
        #endregion
    }
}
