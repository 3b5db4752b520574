// Stand-in for Vanara.PInvoke.FwpUClnt, which no registry serves: the Windows Filtering Platform
// management functions of fwpuclnt.dll that FlowService calls, in the shapes FlowService uses
// (FWPM_FILTER0.context.providerContextKey, FWP_VALUE0.Union, unprefixed enum members, ...).
// The structures follow fwpmtypes.h/fwptypes.h byte for byte; off Windows stubs/win32 answers the
// same exports.
using System.Runtime.InteropServices;
using Vanara.InteropServices;

namespace Vanara.PInvoke
{
    public static partial class FwpUClnt
    {
        private const string Lib = "fwpuclnt.dll";

        /// <summary>A handle to an open session of the filter engine.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HFWPENG
        {
            private readonly IntPtr handle;
            public HFWPENG(IntPtr preexistingHandle) => handle = preexistingHandle;
        }

        /// <summary>Owns an engine handle; releasing it closes the session.</summary>
        public class SafeHFWPENG : SafeHandle
        {
            public SafeHFWPENG() : base(IntPtr.Zero, true) { }
            public override bool IsInvalid => handle == IntPtr.Zero;
            protected override bool ReleaseHandle() => FwpmEngineClose0(new HFWPENG(handle)) == Win32Error.ERROR_SUCCESS;
            public static implicit operator HFWPENG(SafeHFWPENG h) => new HFWPENG(h.handle);
        }

        /// <summary>Memory the engine returned (one structure), freed with FwpmFreeMemory0.</summary>
        public class SafeFwpmStruct<T> : SafeHandle where T : struct
        {
            public SafeFwpmStruct(IntPtr ptr) : base(IntPtr.Zero, true) => SetHandle(ptr);
            public override bool IsInvalid => handle == IntPtr.Zero;
            public T? Value => IsInvalid ? null : Marshal.PtrToStructure<T>(handle);
            protected override bool ReleaseHandle()
            {
                FwpmFreeMemory0(ref handle);
                return true;
            }
        }

        /// <summary>
        /// This enum and the enums after it hold only the members listed; the Windows headers
        /// define more values, which here need a cast from their number.
        /// </summary>
        [Flags]
        public enum FWPM_SESSION_FLAG : uint
        {
            FWPM_SESSION_FLAG_DYNAMIC = 0x00000001,
        }

        [Flags]
        public enum FWPM_FILTER_FLAG : uint
        {
            FWPM_FILTER_FLAG_HAS_PROVIDER_CONTEXT = 0x00000004,
        }

        public enum FWPM_PROVIDER_CONTEXT_TYPE : uint
        {
            FWPM_GENERAL_CONTEXT = 8,
        }

        public enum FWP_ACTION_TYPE : uint
        {
            CALLOUT_UNKNOWN = 0x4005,
        }

        public enum FWP_DATA_TYPE : uint
        {
            EMPTY = 0,
            UINT8 = 1,
            UINT16 = 2,
            UINT32 = 3,
            UINT64 = 4,
            V4_ADDR_MASK = 0x100,
            RANGE_TYPE = 0x102,
        }

        public enum FWP_MATCH_TYPE : uint
        {
            FWP_MATCH_EQUAL = 0,
            FWP_MATCH_RANGE = 5,
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct FWPM_DISPLAY_DATA0
        {
            public string name;
            public string description;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FWP_BYTE_BLOB
        {
            public uint size;
            public IntPtr data;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct FWPM_SESSION0
        {
            public Guid sessionKey;
            public FWPM_DISPLAY_DATA0 displayData;
            public FWPM_SESSION_FLAG flags;
            public uint txnWaitTimeoutInMSec;
            public uint processId;
            public IntPtr sid;
            public string username;
            [MarshalAs(UnmanagedType.Bool)] public bool kernelMode;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct FWPM_PROVIDER0
        {
            public Guid providerKey;
            public FWPM_DISPLAY_DATA0 displayData;
            public uint flags;
            public FWP_BYTE_BLOB providerData;
            public string serviceName;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FWPM_SUBLAYER0
        {
            public Guid subLayerKey;
            public FWPM_DISPLAY_DATA0 displayData;
            public uint flags;
            public IntPtr providerKey;
            public FWP_BYTE_BLOB providerData;
            public ushort weight;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FWPM_CALLOUT0
        {
            public Guid calloutKey;
            public FWPM_DISPLAY_DATA0 displayData;
            public uint flags;
            public IntPtr providerKey;
            public FWP_BYTE_BLOB providerData;
            public Guid applicableLayer;
            public uint calloutId;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FWPM_PROVIDER_CONTEXT0
        {
            public Guid providerContextKey;
            public FWPM_DISPLAY_DATA0 displayData;
            public uint flags;
            /// <summary>GUID*</summary>
            public IntPtr providerKey;
            public FWP_BYTE_BLOB providerData;
            public FWPM_PROVIDER_CONTEXT_TYPE type;
            /// <summary>FWP_BYTE_BLOB* (the union member of the general context)</summary>
            public IntPtr dataBuffer;
            public ulong providerContextId;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FWP_VALUE0
        {
            public FWP_DATA_TYPE type;
            public Union value;

            [StructLayout(LayoutKind.Explicit)]
            public struct Union
            {
                /// <summary>
                /// The header's union has more members (signed integers, a float, and pointers to
                /// 64-bit values, doubles, blobs, SIDs and strings), but each is at most
                /// pointer-sized, so this subset with its IntPtr member keeps the header's size.
                /// </summary>
                [FieldOffset(0)] public byte uint8;
                [FieldOffset(0)] public ushort uint16;
                [FieldOffset(0)] public uint uint32;
                /// <summary>UINT64*</summary>
                [FieldOffset(0)] public IntPtr uint64;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FWP_CONDITION_VALUE0
        {
            public FWP_DATA_TYPE type;
            public Union value;

            [StructLayout(LayoutKind.Explicit)]
            public struct Union
            {
                /// <summary>
                /// As above, only some members of the header's union appear; the others are
                /// pointers or smaller, so the size still matches.
                /// </summary>
                [FieldOffset(0)] public byte uint8;
                [FieldOffset(0)] public ushort uint16;
                [FieldOffset(0)] public uint uint32;
                /// <summary>FWP_RANGE0*</summary>
                [FieldOffset(0)] public IntPtr rangeValue;
                /// <summary>FWP_V4_ADDR_AND_MASK*</summary>
                [FieldOffset(0)] public IntPtr v4AddrMask;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FWP_RANGE0
        {
            public FWP_VALUE0 valueLow;
            public FWP_VALUE0 valueHigh;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FWP_V4_ADDR_AND_MASK
        {
            public Ws2_32.IN_ADDR addr;
            public Ws2_32.IN_ADDR mask;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FWPM_FILTER_CONDITION0
        {
            public Guid fieldKey;
            public FWP_MATCH_TYPE matchType;
            public FWP_CONDITION_VALUE0 conditionValue;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FWPM_ACTION0
        {
            public FWP_ACTION_TYPE type;
            public Guid calloutKey;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FWPM_FILTER0
        {
            public Guid filterKey;
            public FWPM_DISPLAY_DATA0 displayData;
            public FWPM_FILTER_FLAG flags;
            /// <summary>GUID*</summary>
            public IntPtr providerKey;
            public FWP_BYTE_BLOB providerData;
            public Guid layerKey;
            public Guid subLayerKey;
            public FWP_VALUE0 weight;
            public uint numFilterConditions;
            /// <summary>FWPM_FILTER_CONDITION0[numFilterConditions]</summary>
            public IntPtr filterConditions;
            public FWPM_ACTION0 action;
            public Context context;
            public IntPtr reserved;
            public ulong filterId;
            public FWP_VALUE0 effectiveWeight;

            /// <summary>The rawContext/providerContextKey union, aligned as its UINT64.</summary>
            [StructLayout(LayoutKind.Explicit)]
            public struct Context
            {
                [FieldOffset(0)] public ulong rawContext;
                [FieldOffset(0)] public Guid providerContextKey;
            }
        }

        public static Guid FWPM_LAYER_ALE_AUTH_CONNECT_V4 { get; } = new("c38d57d1-05a7-4c33-904f-7fbceee60e82");
        public static Guid FWPM_LAYER_ALE_CONNECT_REDIRECT_V4 { get; } = new("c6e63c8c-b784-4562-aa7d-0a67cfcaf9a3");
        public static Guid FWPM_LAYER_ALE_FLOW_ESTABLISHED_V4 { get; } = new("af80470a-5596-4c13-9992-539e6fe57967");
        public static Guid FWPM_LAYER_DATAGRAM_DATA_V4 { get; } = new("3d08bf4e-45f6-4930-a922-417098e20027");
        public static Guid FWPM_LAYER_INBOUND_IPPACKET_V4 { get; } = new("c86fd1bf-21cd-497e-a0bb-17425c885c58");
        public static Guid FWPM_LAYER_INBOUND_TRANSPORT_V4 { get; } = new("5926dfc8-e3cf-4426-a283-dc393f5d0f9d");
        public static Guid FWPM_LAYER_INBOUND_TRANSPORT_V4_DISCARD { get; } = new("ac4a9833-f69d-4648-b261-6dc84835ef39");
        public static Guid FWPM_LAYER_OUTBOUND_TRANSPORT_V4 { get; } = new("09e61aea-d214-46e2-9b21-b26b0b2f28c8");
        public static Guid FWPM_CONDITION_IP_PROTOCOL { get; } = new("3971ef2b-623e-4f9a-8cb1-6e79b806b9a7");
        public static Guid FWPM_CONDITION_IP_REMOTE_ADDRESS { get; } = new("b235ae9a-1d64-49b8-a44c-5ff3d9095045");
        public static Guid FWPM_CONDITION_IP_REMOTE_PORT { get; } = new("c35a604d-d22b-4e1a-91b4-68f674ee674b");

        [DllImport(Lib, CharSet = CharSet.Unicode)]
        public static extern Win32Error FwpmEngineOpen0(string serverName, Rpc.RPC_C_AUTHN authnService, IntPtr authIdentity, SafeCoTaskMemHandle session, out SafeHFWPENG engineHandle);

        [DllImport(Lib)]
        public static extern Win32Error FwpmEngineClose0(HFWPENG engineHandle);

        [DllImport(Lib)]
        public static extern Win32Error FwpmTransactionBegin0(HFWPENG engineHandle, uint flags);

        [DllImport(Lib)]
        public static extern Win32Error FwpmTransactionCommit0(HFWPENG engineHandle);

        [DllImport(Lib)]
        public static extern Win32Error FwpmTransactionAbort0(HFWPENG engineHandle);

        [DllImport(Lib)]
        public static extern Win32Error FwpmProviderAdd0(HFWPENG engineHandle, in FWPM_PROVIDER0 provider, PSECURITY_DESCRIPTOR sd);

        [DllImport(Lib)]
        public static extern Win32Error FwpmProviderDeleteByKey0(HFWPENG engineHandle, in Guid key);

        [DllImport(Lib)]
        public static extern Win32Error FwpmProviderContextAdd0(HFWPENG engineHandle, in FWPM_PROVIDER_CONTEXT0 providerContext, PSECURITY_DESCRIPTOR sd, out ulong id);

        [DllImport(Lib)]
        public static extern Win32Error FwpmProviderContextDeleteByKey0(HFWPENG engineHandle, in Guid key);

        [DllImport(Lib)]
        public static extern Win32Error FwpmSubLayerAdd0(HFWPENG engineHandle, in FWPM_SUBLAYER0 subLayer, PSECURITY_DESCRIPTOR sd);

        [DllImport(Lib)]
        public static extern Win32Error FwpmSubLayerDeleteByKey0(HFWPENG engineHandle, in Guid key);

        [DllImport(Lib)]
        public static extern Win32Error FwpmCalloutAdd0(HFWPENG engineHandle, in FWPM_CALLOUT0 callout, PSECURITY_DESCRIPTOR sd, out uint id);

        [DllImport(Lib)]
        public static extern Win32Error FwpmFilterDeleteByKey0(HFWPENG engineHandle, in Guid key);

        [DllImport(Lib)]
        public static extern Win32Error FwpmFilterDeleteById0(HFWPENG engineHandle, ulong id);

        [DllImport(Lib)]
        public static extern Win32Error FwpmFilterSetSecurityInfoByKey0(HFWPENG engineHandle, in Guid key, SECURITY_INFORMATION securityInfo, PSID sidOwner, PSID sidGroup, PACL dacl, PACL sacl);

        [DllImport(Lib)]
        private static extern void FwpmFreeMemory0(ref IntPtr p);

        public static Win32Error FwpmFilterGetById0(HFWPENG engineHandle, ulong id, out SafeFwpmStruct<FWPM_FILTER0> filter) =>
            Returned(FilterGetById0(engineHandle, id, out var p), p, out filter);

        public static Win32Error FwpmSubLayerGetByKey0(HFWPENG engineHandle, in Guid key, out SafeFwpmStruct<FWPM_SUBLAYER0> subLayer) =>
            Returned(SubLayerGetByKey0(engineHandle, key, out var p), p, out subLayer);

        public static Win32Error FwpmProviderGetByKey0(HFWPENG engineHandle, in Guid key, out SafeFwpmStruct<FWPM_PROVIDER0> provider) =>
            Returned(ProviderGetByKey0(engineHandle, key, out var p), p, out provider);

        public static Win32Error FwpmCalloutGetByKey0(HFWPENG engineHandle, in Guid key, out SafeFwpmStruct<FWPM_CALLOUT0> callout) =>
            Returned(CalloutGetByKey0(engineHandle, key, out var p), p, out callout);

        /// <summary>Wraps the structure the engine allocated, so that it is freed once dropped.</summary>
        private static Win32Error Returned<T>(Win32Error err, IntPtr p, out SafeFwpmStruct<T> value) where T : struct
        {
            value = new SafeFwpmStruct<T>(err == Win32Error.ERROR_SUCCESS ? p : IntPtr.Zero);
            return err;
        }

        [DllImport(Lib, EntryPoint = "FwpmFilterGetById0")]
        private static extern Win32Error FilterGetById0(HFWPENG engineHandle, ulong id, out IntPtr filter);

        [DllImport(Lib, EntryPoint = "FwpmSubLayerGetByKey0")]
        private static extern Win32Error SubLayerGetByKey0(HFWPENG engineHandle, in Guid key, out IntPtr subLayer);

        [DllImport(Lib, EntryPoint = "FwpmProviderGetByKey0")]
        private static extern Win32Error ProviderGetByKey0(HFWPENG engineHandle, in Guid key, out IntPtr provider);

        [DllImport(Lib, EntryPoint = "FwpmCalloutGetByKey0")]
        private static extern Win32Error CalloutGetByKey0(HFWPENG engineHandle, in Guid key, out IntPtr callout);
    }

    public static partial class Rpc
    {
        public enum RPC_C_AUTHN : uint
        {
            RPC_C_AUTHN_WINNT = 10,
        }
    }

    public static partial class Ws2_32
    {
        /// <summary>An IPv4 address held as one 32-bit value.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct IN_ADDR
        {
            public uint S_addr;
            public IN_ADDR(uint v) => S_addr = v;
        }
    }
}
