/*
 * Sets up the singleton flow service. Its constructor opens a dynamic Windows Filtering Platform
 * session and, in one transaction, creates the ACLs, sublayer, callouts and provider.
 * DriverStarted and DriverStopped bring the IOCTL channel to the MPA filter device up and down.
 * The setters turn client, server and private VPN address strings into 32-bit values built from
 * the address bytes. ResolveHostName replaces hostname destinations of an application's network
 * access, in place, with one entry per resolved address.
 */
using System;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Security.Principal;
using System.Net;
using System.Collections.Generic;
using RenbeRel.Models;
using static Vanara.PInvoke.FwpUClnt;
using RenbeRel.Services.Logging;
using System.IO;
using Microsoft.Win32;
using System.ServiceProcess;
using RenbeRel.Services.Flow;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Collections.Concurrent;
using Vanara.PInvoke;

namespace RenbeRel.Services
{
    public partial class FlowService
    {
        /// <summary>
        /// Created on first use by GetInstance under _instanceLock; there is no reset, so one
        /// engine session serves the whole process.
        /// </summary>
        private static FlowService _instance;
        private static readonly object _instanceLock = new();
        /// <summary>
        /// Held for the whole open, begin and commit sequence in InitMpaFilteringPlatform, so that
        /// run of engine calls is not interleaved with other code that takes this lock.
        /// </summary>
        private readonly object _transactionLock = new();

        private readonly ILogService _logService = LogService.GetInstance;
        private readonly Dictionary<string, DnsFlow> _dnsFlows = new();

        /// <summary>
        /// Zero until SetClientVpnAddress gets a parseable address; the value is the four address
        /// bytes read in machine byte order, not the host-order number.
        /// </summary>
        private uint _clientVpnAddress;
        private ulong _tenantId;

        private uint _vpnAddress;
        /// <summary>
        /// Null until SetPrivateVpnAddresses runs, so readers must cope with a missing list.
        /// </summary>
        private List<uint> _privateVpnAddresses;

        #region Filtering platform
        /// <summary>
        /// Native entry points for opening the filter device, sending it control codes and waiting
        /// on an I/O completion port for overlapped results.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateFile(
            string filename,
            [MarshalAs(UnmanagedType.U4)] FileAccess access,
            [MarshalAs(UnmanagedType.U4)] FileShare sharing,
            IntPtr SecurityAttributes,
            [MarshalAs(UnmanagedType.U4)] FileMode mode,
            [MarshalAs(UnmanagedType.U4)] FileOptions options,
            IntPtr template);

        [DllImport("kernel32.dll")]
        private static extern void CloseHandle(IntPtr hdl);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(
            IntPtr device,
            uint ctlcode,
            byte[] inbuffer,
            int inbuffersize,
            IntPtr outbuffer,
            int outbuffersize,
            out int bytesreturned,
            IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetOverlappedResult(IntPtr hFile, IntPtr lpOverlapped, out int lpNumberOfBytesTransferred, bool bWait);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateIoCompletionPort(IntPtr FileHandle, IntPtr ExistingCompletionPort, UIntPtr CompletionKey, uint NumberOfConcurrentThreads);

        [DllImport("kernel32")]
        private static extern IntPtr CreateThread(IntPtr lpThreadAttributes, uint dwStackSize, IntPtr lpStartAddress, IntPtr lpParameter, uint dwCreationFlags, out IntPtr lpThreadId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetQueuedCompletionStatus(IntPtr CompletionPort, out uint lpNumberOfBytes, out IntPtr lpCompletionKey, out IntPtr lpOverlapped, uint dwMilliseconds);

        [DllImport("rpcrt4.dll", SetLastError = true)]
        private static extern int UuidCreate(out Guid guid);

        /// <summary>
        /// Declared here with the filter passed by ref, so a managed FWPM_FILTER0 can be added
        /// directly and the new filter id comes back through id.
        /// </summary>
        [DllImport("fwpuclnt.dll", SetLastError = true)]
        private static extern uint FwpmFilterAdd0([System.Runtime.InteropServices.In] HFWPENG engineHandle, ref FWPM_FILTER0 filter, IntPtr sd, out ulong id);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CreateWellKnownSid(WellKnownSidType WellKnownSidType, IntPtr DomainSid, IntPtr pSid, ref uint cbSid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int SetEntriesInAcl(
            int cCountOfExplicitEntries,
            ref EXPLICIT_ACCESS pListOfExplicitEntries,
            IntPtr OldAcl,
            out IntPtr NewAcl);

        /// <summary>
        /// Set by FwpmEngineOpen0 in InitMpaFilteringPlatform and used by every later engine call;
        /// if that open fails it is left unusable.
        /// </summary>
        private SafeHFWPENG engineHandle;
        private const int NUM_KIND_FILTER_CONDITIONS = 3;
        private const int WIREGUARD_OVERHEAD = 80;
        private const int SYTEVIK_ENCAPSULATION_OVERHEAD = 56;
        /// <summary>
        /// These six control codes share the unknown device type and differ only in function
        /// numbers 0x800 to 0x805, which lie in the range Windows leaves to non-Microsoft drivers.
        /// </summary>
        private uint IOCTL_MPA_NOTIFICATION_SESSION_EXPIRE_TIME = CTLCODE(FILE_DEVICE_UNKNOWN, 0x800, 0, 0);
        private uint IOCTL_MPA_NOTIFICATION_FLOW_STATISTIC = CTLCODE(FILE_DEVICE_UNKNOWN, 0x801, 0, 0);
        private uint IOCTL_MPA_LOG_EVENT = CTLCODE(FILE_DEVICE_UNKNOWN, 0x802, 0, 0);
        private uint IOCTL_MPA_STAT_EVENT = CTLCODE(FILE_DEVICE_UNKNOWN, 0x803, 0, 0);
        private uint IOCTL_MPA_APP_START = CTLCODE(FILE_DEVICE_UNKNOWN, 0x804, 0, 0);
        private uint IOCTL_MPA_APP_EXIT = CTLCODE(FILE_DEVICE_UNKNOWN, 0x805, 0, 0);

        private PSECURITY_DESCRIPTOR SecurityDescriptor;
        private PACL denyAllUsersDacl;
        private PACL allowCurrentUserDacl;
        public const int FILE_DEVICE_UNKNOWN = 0x00000022;
        public const int MAX_EVENT_MSG_LENGTH = 2048;

        /// <summary>
        /// Sizes come from the marshaled layouts, so they match what native code writes only while
        /// the struct definitions match the driver's.
        /// </summary>
        uint EventMsgSize = (uint)Marshal.SizeOf(typeof(EventMsg));
        uint EventStatSize = (uint)Marshal.SizeOf(typeof(EventStat));
        uint BufferSize = (uint)Marshal.SizeOf(typeof(Buffer));
        /// <summary>
        /// IntPtr.Zero in these handles means the device, port or thread has not been opened.
        /// </summary>
        IntPtr driverHandle = IntPtr.Zero;
        IntPtr completionPortHandle = IntPtr.Zero;
        IntPtr completionPortThreadHandle = IntPtr.Zero;
        private readonly object ioctlLock = new();
        private bool exitcompletionPortThread = false;
        private const string DEVICE_NAME = @"\\.\MPAFilter";
        /// <summary>
        /// Win32 code returned when an overlapped request was accepted but has not finished, which
        /// is not a failure.
        /// </summary>
        private const int ERROR_IO_PENDING = 997;

        /// <summary>
        /// Winapi convention lets the delegate be turned into a native function pointer for
        /// CreateThread; keeping it in _completionPortThreadProc stops the garbage collector from
        /// freeing it while the native thread can still call it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate uint ThreadStartRoutine(IntPtr parameter);
        private ThreadStartRoutine _completionPortThreadProc;

        private uint _eventSequence = 0;
        private ConcurrentDictionary<uint, Object> _pendingEventIoctl = new ConcurrentDictionary<uint, Object>();
        private List<(string, DestinationDetails)> _encapsConditionState = new List<(string, DestinationDetails)>();

        private const string PROVIDER_NAME = "Sytevik MPA Provider";
        private const string PROVIDER_DESCRIPTION = "Sytevik MPA Provider Description";
        private const string SUBLAYER_NAME = "Sytevik MPA Sublayer";
        private const string SUBLAYER_DESCRIPTION = "Sytevik MPA Sublayer Description";

        private const int MAX_DNS_DOMAINS = 32;
        private const int MAX_DNS_SERVER = 4;

        /// <summary>
        /// Only GetInstance calls this. Failures in InitMpaFilteringPlatform are logged and not
        /// thrown, so an instance exists even when the engine could not be set up.
        /// </summary>
        private FlowService()
        {
            InitMpaFilteringPlatform();
        }

        /// <summary>
        /// The result of InitDriverEventInterface is discarded; that method returns an already
        /// completed task, so nothing is left running before InitIoctl.
        /// </summary>
        public void DriverStarted()
        {
            InitDriverEventInterface();
            InitIoctl();
        }

        public void DriverStopped()
        {
            DeInitIoctl();
        }

        public void SetClientVpnAddress(string clientVpnAddress)
        {
            _logService.LogInfo($"Setting client VPN address to {clientVpnAddress}");

            IPAddress ipAddress;
            if (IPAddress.TryParse(clientVpnAddress, out ipAddress))
            {
                _clientVpnAddress = BitConverter.ToUInt32(ipAddress.GetAddressBytes());
            }
        }

        public uint GetClientVpnAddress()
        {
            return _clientVpnAddress;
        }

        public void SetTenantId(ulong tenantId)
        {
            _tenantId = tenantId;
        }

        /// <summary>
        /// Same conversion and same ignore-on-failure rule as SetClientVpnAddress, stored in
        /// _vpnAddress.
        /// </summary>
        public void SetVpnAddress(string vpnAddress)
        {
            _logService.LogInfo($"Setting VPN server address to {vpnAddress}");

            IPAddress ipAddress;
            if (IPAddress.TryParse(vpnAddress, out ipAddress))
            {
                _vpnAddress = BitConverter.ToUInt32(ipAddress.GetAddressBytes());
            }
        }

        /// <summary>
        /// Builds a fresh list and swaps it in whole, so readers see either the old list or the new
        /// one. Unparseable entries are dropped silently, duplicates are kept, and a null argument
        /// throws in the foreach.
        /// </summary>
        public void SetPrivateVpnAddresses(List<string> listVpnAddress)
        {
            List<uint> privateVpnAddresses = new List<uint>();
            foreach (string vpnAddress in listVpnAddress)
            {
                IPAddress ipAddress;
                if (IPAddress.TryParse(vpnAddress, out ipAddress))
                {
                    privateVpnAddresses.Add(BitConverter.ToUInt32(ipAddress.GetAddressBytes()));
                }
            }

            _privateVpnAddresses = privateVpnAddresses;
        }

        /// <summary>
        /// Double-checked locking: the outer null test avoids the lock once the instance exists,
        /// and the inner test stops two threads that both passed the outer test from building two
        /// instances.
        /// </summary>
        public static FlowService GetInstance
        {
            get
            {
                if(_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new FlowService();
                        }
                    }
                }
                return _instance;
            }

        }

        /// <summary>
        /// Only DNS-style names are matched; an IP literal returns (null, null). The first pair in
        /// list order wins: dnsInfos in order, then each entry's domains. A matching domain whose
        /// entry has no servers is passed over, so a later entry can still match. For example, host
        /// "a.corp.example" matches domain "corp.example".
        /// </summary>
        public static (string?, DnsInfo?) FindDnsInfoForHost(string host, List<DnsInfo> dnsInfos)
        {
            if (Uri.CheckHostName(host).Equals(UriHostNameType.Dns))
            {
                foreach (var dnsInfo in dnsInfos)
                {
                    if (dnsInfo.domains != null && dnsInfo.domains.Count > 0)
                    {
                        foreach (var domain in dnsInfo.domains)
                        {
                            if (host.EndsWith(domain) && dnsInfo.servers?.Count > 0)
                            {
                                return (domain, dnsInfo);
                            }
                        }
                    }
                }
            }
            
            return (null, null);
        }

        /// <summary>
        /// Copies the template once per destination and changes only the destination field. A null
        /// or empty input, or any exception, gives an empty list instead of an error.
        /// </summary>
        private List<DestinationDetails> InitListDestinationDetails(List<string> destinations, DestinationDetails destinationDetails)
        {
            _logService.LogInfo("Start init list DestinationDetails!!!");
            try
            {
                if (destinations is null || destinations.Count == 0 || destinationDetails is null)
                {
                    return new List<DestinationDetails>();
                }

                List<DestinationDetails> listDestinationDetails = new List<DestinationDetails> ();

                foreach (string destination in destinations)
                {
                    var destinationDetailsTemp = destinationDetails.Clone<DestinationDetails>();
                    destinationDetailsTemp.destination = destination;
                    listDestinationDetails.Add(destinationDetailsTemp);
                }
                _logService.LogInfo("Init list DestinationDetails done!!!");
                return listDestinationDetails;
            }
            catch (Exception ex)
            {
                _logService.LogError(ex.ToString());
                return new List<DestinationDetails>();
            }
        }

        /// <summary>
        /// Checks only the shape of two dotted quads joined by a hyphen; octet values are not
        /// range-checked.
        /// </summary>
        private static readonly Regex IpRangeRegex = new Regex(@"^\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}-\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}$");

        /// <summary>
        /// A destination to resolve: a DNS name, which an address range such as
        /// "10.0.0.1-10.0.0.5" also looks like to Uri.
        /// </summary>
        public static bool IsHostName(string destination)
        {
            return Uri.CheckHostName(destination).Equals(UriHostNameType.Dns) && !IpRangeRegex.IsMatch(destination);
        }

        /// <summary>
        /// Reverses the byte order of a 32-bit value: an address read from its network-order bytes
        /// becomes the host-order number the driver and the filter engine compare.
        /// </summary>
        private static uint UlongByteSwap(uint value)
        {
            return System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(value);
        }

        /// <summary>
        /// Changes appData's destination list in place and returns false only when an exception
        /// escapes. Because the list is changed only after the loop, an exception leaves it as it
        /// was.
        /// </summary>
        public async Task<bool> ResolveHostName(AppData appData)
        {
            _logService.LogInfo("Start resolve hostname!!!");
            try
            {
                List<DestinationDetails> listDestinationDetails = appData.application_access.network_access.destination_details;

                List<DestinationDetails> tempListDestinationDetails = new List<DestinationDetails>();

                List<int> indexsOfHostNameResolveFail = new List<int>();
                foreach (var item in listDestinationDetails)
                {
                    if (IsHostName(item.destination))
                    {
                        // Names are resolved one at a time, and each await finishes before the
                        // next name starts.
                        var result = await NrptHelpers.ResolveDns(item.destination);
                        
                        if (result.Count > 0)
                        {
                            tempListDestinationDetails.AddRange(InitListDestinationDetails(result, item));
                        }
                        else
                        {
                            // IndexOf gives the position of the first entry equal to item; that is
                            // the position removed later.
                            indexsOfHostNameResolveFail.Add(listDestinationDetails.IndexOf(item));
                        }
                    }
                }

                // Indices are removed from highest to lowest so each removal leaves the lower
                // indices still valid. With failures at 1 and 3, removing 3 first keeps 1 correct;
                // removing 1 first would shift the old 3 to 2.
                indexsOfHostNameResolveFail.Sort();
                indexsOfHostNameResolveFail.Reverse();
                foreach (int indexOfHostNameResolveFail in indexsOfHostNameResolveFail)
                {
                    listDestinationDetails.RemoveAt(indexOfHostNameResolveFail);
                }

                // Resolved entries are appended only after the removals, so the stored indices
                // still refer to the original positions.
                listDestinationDetails.AddRange(tempListDestinationDetails);

                _logService.LogInfo("Resolve hostname done!!!");
                return true;
            }
            catch(Exception ex)
            {
                _logService.LogError(ex.ToString());
                return false;
            }
           
        }

        private static Task InitDriverEventInterface()
        {
            return Task.CompletedTask;
        }


        /// <summary>
        /// Opens the engine, begins a transaction, builds the ACLs, then gets or creates the
        /// sublayer, the callouts and the provider, and commits. The inTransaction and openedEngine
        /// flags tell HandleInitFailed how far setup got. Each flag is set only after its step
        /// succeeds, so a failure in that step does not report it as done.
        /// </summary>
        private void InitMpaFilteringPlatform()
        {          
            var inTransaction = false;
            var openedEngine = false;
            Win32Error err = 0;

            lock (_transactionLock)
            {
                try
                {
                    // In a dynamic session, objects added through this handle are deleted by the
                    // engine when the session ends.
                    var session = new FWPM_SESSION0() { flags = FWPM_SESSION_FLAG.FWPM_SESSION_FLAG_DYNAMIC };

                    // A null server name opens the local engine, with Windows NT authentication.
                    err = FwpmEngineOpen0(null, Rpc.RPC_C_AUTHN.RPC_C_AUTHN_WINNT, IntPtr.Zero, Vanara.InteropServices.SafeCoTaskMemHandle.CreateFromStructure(session), out engineHandle);
                    
                    if (err != Win32Error.ERROR_SUCCESS) 
                    {
                        _logService.LogError($"Open Filter Engine failed with error code: {err}");
                        HandleInitFailed(inTransaction, openedEngine);
                        return;
                    }
                    openedEngine = true;

                    err = FwpmTransactionBegin0(engineHandle, 0);
                    if (err != Win32Error.ERROR_SUCCESS)
                    {
                        _logService.LogError($"Start Transaction failed with error code: {err}");
                        HandleInitFailed(inTransaction, openedEngine);
                        return;
                    }
                    inTransaction = true;
                    
                    // The result of CreateAcl is not checked; setup goes on to the sublayer either
                    // way.
                    CreateAcl();

                    err = GetOrCreateSublayer();
                    if (err != Win32Error.ERROR_SUCCESS)
                    {
                        _logService.LogError($"Create or get Sublayer failed with error code: {err}");
                        HandleInitFailed(inTransaction, openedEngine);
                        return;
                    }

                    err = GetOrAddCallouts();
                    if (err != Win32Error.ERROR_SUCCESS)
                    {
                        _logService.LogError($"Add/Get Callout failed with error code: {err}");
                        HandleInitFailed(inTransaction, openedEngine);
                        return;
                    }

                    err = GetOrCreateProvider();
                    if (err != Win32Error.ERROR_SUCCESS)
                    {
                        _logService.LogError($"Create or get Provider failed with error code: {err}");
                        HandleInitFailed(inTransaction, openedEngine);
                        return;
                    }

                    // The sublayer, callouts and provider take effect together at this commit.
                    err = FwpmTransactionCommit0(engineHandle);
                    if (err != Win32Error.ERROR_SUCCESS)
                    {
                        _logService.LogError($"Create Provider failed with error code: {err}");
                        HandleInitFailed(inTransaction, openedEngine);
                        return;
                    }
                    // Cleared after the commit so that no later path reports an open transaction.
                    inTransaction = false;

                    _logService.LogInfo($"Done init Mpa filtering flatform: {err}");
                }
                catch (Exception ex)
                {
                    // err holds the code from the last engine call made before the exception,
                    // which may be an earlier success.
                    _logService.LogError($"Fail to init Mpa filtering flatform. Exception: {ex}. Last error {err}");
                    HandleInitFailed(inTransaction, openedEngine);
                }
            }
        }
    }
    #endregion
}
