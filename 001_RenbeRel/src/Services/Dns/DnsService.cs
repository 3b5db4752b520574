using System;
using System.Net;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using static RenbeRel.Services.Flow.NrptHelpers;
using RenbeRel.Models;
using System.Net.NetworkInformation;
using System.Management;
using RenbeRel.Services.RegistryUtils;
using Microsoft.Win32;
using System.Threading.Channels;
using RenbeRel.Services.Tunnel;
using RenbeRel.Services.Logging;
using RenbeRel.Services.Flow;

namespace RenbeRel.Services.Dns
{
    public class DnsService : IDnsService
    {
        // DNS Constants
        private const int DNS_MAX_RETRIES = 4;
        private const int DNS_RETRY_DELAY = 4000;

        // POLL_TIMER_INTERVAL_SECONDS is used if no DNS settings change, and no refresh previously happened
        private const int  POLL_TIMER_INTERVAL_SECONDS = 60;

        private readonly ILogService _logService = LogService.GetInstance;
        private static DnsService _instance = null;
        private static readonly object _instanceLock = new object();

        private CancellationTokenSource _pollingCancelTokenSource = null;
        private static readonly object _monitorLock = new object();

        private readonly Dictionary<string, List<string>> _nrptRules = new Dictionary<string, List<string>>();

        /// <summary>
        /// Read once at construction and re-read whenever the DNSClient policy key changes. When
        /// true, every rule written locally is also mirrored under the group policy DnsPolicyConfig
        /// key.
        /// </summary>
        private bool _isWriteAsGp = DetectWriteAsGP();

        /// <summary>
        /// Passed to RefreshPolicyEx so the machine policy is reapplied even when the policy engine
        /// sees no change. This is what makes rules copied into the policy key take effect at once.
        /// </summary>
        private const uint RP_FORCE = 0x1;
        private const long WAIT_OBJECT_0 = 0x00000000L;
        private IntPtr _hEvent = IntPtr.Zero;

        private ManagementEventWatcher watcherForGpRegExist;
        private ManagementEventWatcher watcherForGpRuleChange;
        private ManagementEventWatcher watcherForNLABehaviorChange;

        private bool _isWatcherForGpRuleChange = false;

        #region DLLImports
        [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCacheEntry_A")]
        private static extern int DnsFlushResolverCacheEntry([MarshalAs(UnmanagedType.LPStr)] string hostName);

        [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool RefreshPolicyEx(bool bMachine, uint dwOptions);

        [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool RegisterGPNotification(IntPtr hEvent, bool bMachine);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint WaitForSingleObject(IntPtr hHandle, int dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool ResetEvent(IntPtr hHandle);

        #endregion

        /// <summary>
        /// Used only for existence checks on policy registry keys. All rule reads and writes go
        /// through the NrptHelpers functions.
        /// </summary>
        private readonly Services.RegistryUtils.RegistryService _registryService = new Services.RegistryUtils.RegistryService();

        private DnsService()
        {
        }

        /// <summary>
        /// Lazily created singleton. The null check runs outside the lock so later reads take no
        /// lock, and again inside it so two threads racing on the first read cannot both construct
        /// an instance.
        /// </summary>
        public static DnsService GetInstance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new DnsService();
                        }

                    }
                }
                return _instance;
            }
        }

        // Hostnames may have more than 1 IP address, and this can change dynamically
        // for load-balancing/failover purposes.
        // All the IP addresses should be provided to the NRPT txt file (not DNS push to NIC as before)
        // MDE-29 - We need to monitor changes to the IP addresses, and when they change, update our NRPT rules accordingly.
        #region DNS Change Monitor

        private readonly ConcurrentDictionary<string, HostMonitorEntry> _monitoredHosts = new ConcurrentDictionary<string, HostMonitorEntry>();
        /// <summary>
        /// Starts true and is set false when the policy notification loop starts. Setting it back
        /// to true is the only way that loop ends. The flag also stops the watchers from being torn
        /// down twice after the last rule is removed.
        /// </summary>
        private bool _isUnRegis = true;
        /// <summary>
        /// Serializes access to the NRPT registry keys, the _nrptRules map and the NLA value.
        /// Adding a rule to the map, removal, the policy copy in each watcher handler and the NLA
        /// write all take this lock, so they never interleave.
        /// </summary>
        private readonly object _registryLock = new object();

        /// <summary>
        /// Runs one refresh pass over every monitored host. Each host's cache entry is flushed
        /// before the lookup so a stale address is not returned. Listeners are notified only when
        /// that host's address set changed.
        /// </summary>
        private async Task DnsRefresh(CancellationToken token)
        {
            foreach (KeyValuePair<string, HostMonitorEntry> entry in _monitoredHosts)
            {
                if (token.IsCancellationRequested)
                {
                    _logService.LogError("token cancelled");
                    break;
                }

                _logService.LogInfo("Refresh DNS for " + entry.Key); 
                IPHostEntry hostEntry = null;
                bool forceDnsRefresh = true;
                hostEntry = await GetIpHostEntryForHost(entry.Key, forceDnsRefresh);

                if (hostEntry != null)
                {
                    bool hostEntryNeedsUpdate = false;

                    // If no monitor handler is passed (local DNS cache update only), don't send an event
                    lock (_monitorLock)
                    {
                        hostEntryNeedsUpdate = UpdateHostIpCache(hostEntry, entry.Key, entry.Value.AddressCache);
                    }

                    if (hostEntryNeedsUpdate)
                    {
                        // The event carries the whole cached address set, not only what this
                        // lookup returned. An address that drops out of DNS stays listed until it
                        // expires.
                        hostEntry.AddressList = entry.Value.AddressCache.Keys.ToArray();
                        hostEntry.HostName = entry.Key;

                        // fire the changed event on any subscribers
                        entry.Value.Notifiers?.Invoke(this, new DnsChangedEventArgs(hostEntry));
                    }
                }
            }
        }

        /// <summary>
        /// Merges one lookup into the host's address cache and returns true when the set changed.
        /// An address is new, or expired, when it has not been seen for 12 hours or more. A null or
        /// empty lookup leaves the cache untouched and returns false, so a failed resolution never
        /// empties the set.
        /// </summary>
        private bool UpdateHostIpCache(IPHostEntry hostEntry, string host, ConcurrentDictionary<IPAddress, DateTime> addressCache)
        {
            bool result = false;

            if (hostEntry != null && hostEntry.AddressList.Length != 0)
            {
                // Remove expired address cache entries and update existing entries
                // Create new list to allow removal from concurrent dictionary while looping
                List<IPAddress> toRemove = new List<IPAddress>();

                // Update the addresscache entries with IP address that came from DNS


                foreach (IPAddress address in hostEntry.AddressList)
                {
                    // A known address only has its last-seen time refreshed. That alone is not a
                    // change, so no event is raised for it.
                    if (addressCache.ContainsKey(address))
                    {
                        // only adding the value to datetime.now
                        addressCache[address] = DateTime.Now;
                    }
                    else
                    {
                        _logService.LogInfo($"Add IPs record {address}[{hostEntry.HostName}] to host {host} cache");

                        addressCache.TryAdd(address, DateTime.Now);

                        result = true;
                    }
                }


                // Expiry is checked after the refresh above, so every address just returned by DNS
                // is timestamped now and can never be expired in the same pass. Example: an
                // address last seen 13 hours ago and missing from this lookup is removed, and the
                // pass returns true.
                foreach (var entry in addressCache)
                {

                    if ((DateTime.Now - entry.Value).TotalHours >= 12)
                    {
                        toRemove.Add(entry.Key);
                        result = true;
                    }
                }
       

                // Flush all expired entries
                foreach (var expiredAddress in toRemove)
                {
                    _logService.LogInfo($"Remove expired IP record {expiredAddress}[{hostEntry.HostName}] from host {host} cache");

                    addressCache.TryRemove(expiredAddress, out _);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the current addresses of a host and, when a handler is given, starts monitoring
        /// it. A host seen for the first time is resolved without flushing the cache. A host
        /// already monitored is answered from the cache with no lookup at all. A null handler
        /// therefore gives a one-off lookup that is not cached, or for a known host a copy of the
        /// cached set.
        /// </summary>
        public async Task<IPHostEntry> MonitorDns(string host, DnsChangedHandler handler)
        {
            IPHostEntry hostEntry = null;

            if (!_monitoredHosts.TryGetValue(host, out HostMonitorEntry entry))
            {
                hostEntry = await GetIpHostEntryForHost(host, false);

                if (handler != null) // Don't update opportunistically
                {
                    // Creating the entry and starting the poll loop share one lock. This
                    // guarantees only one poll loop runs, and UnMonitorDns cannot cancel the token
                    // while a new entry is being added.
                    lock (_monitorLock)
                    {
                        entry = new HostMonitorEntry { Host = host, AddressCache = new ConcurrentDictionary<IPAddress, DateTime>(), Notifiers = handler };

                        // The first lookup may have failed (null). The entry is still stored with
                        // an empty cache and is filled in by a later poll.
                        UpdateHostIpCache(hostEntry, host, entry.AddressCache);
                        _monitoredHosts[host] = entry;

                        // If there are any monitored DNS changes, then start the polling timer if it's not set
                        if (_pollingCancelTokenSource == null)
                        {
                            _logService.LogInfo("Starting the poll timer");

                            _pollingCancelTokenSource = new CancellationTokenSource();
                            // The loop waits a full interval before its first refresh, so the
                            // first re-resolution comes 60 seconds after the first host is added.
                            Task _ = Task.Run(() => PollTimer(POLL_TIMER_INTERVAL_SECONDS * 1000, _pollingCancelTokenSource.Token));
                        }
                    }
                }
            }
            else
            {
                hostEntry = new IPHostEntry
                {
                    HostName = host,
                    AddressList = entry.AddressCache.Keys.ToArray()
                };
            }

            // Subscribe to the event handler
            if (handler != null)    // Handles DriverModel update case
            {
                // Removing before adding keeps one handler from being subscribed twice when the
                // same caller monitors the same host again.
                entry.Changed -= handler; // Remove, if already exists;
                entry.Changed += handler;
            }

            return hostEntry;
        }

        /// <summary>
        /// Removes one handler. The host is dropped only when no handlers remain, and the poll loop
        /// is cancelled and disposed only when no hosts remain. A host or handler that is not
        /// registered is ignored.
        /// </summary>
        public void UnMonitorDns(string host, DnsChangedHandler handler)
        {
            lock (_monitorLock)
            {
                if (_monitoredHosts.TryGetValue(host, out HostMonitorEntry item))
                {
                    item.Changed -= handler;

                    if (item.Notifiers == null)
                    {
                        _monitoredHosts.TryRemove(host, out _);

                        // If there are no entries, kill the polling thread
                        if (_monitoredHosts.IsEmpty)
                        {
                            _logService.LogInfo("Stopping the poll timer");
                            _pollingCancelTokenSource.Cancel();
                            _pollingCancelTokenSource.Dispose();
                            _pollingCancelTokenSource = null;
                        }
                    }
                    else
                    {
                        _monitoredHosts[host] = item;
                    }
                }
            }
        }

        /// <summary>
        // Try to resolve DNS a few times in case it's momentarily not reachable. 
        // Only needed if the IP Address from the NRPT full rule in the kernel can't resolve.
        // If "clearCache" is false, the request is an opportunistic DNS lookup per the caller.
        /// </summary>
        /// <param name="host"></param>
        /// <param name="clearCache"></param>
        /// <returns></returns>

        // This will take each individual host and clear the cache and recheck ips of that host (used to determine TLS break/no break in apps )
        public async Task<IPHostEntry> GetIpHostEntryForHost(string host, bool clearCache = true)
        {
            IPHostEntry hostEntry = null;
            int retryCount = 0;

            if (clearCache)
            {
                ClearDnsCacheEntry(host);
            }

            while (true)
            {
                try
                {
                    // We need to ensure we get an IPv4 address, as we don't have IPv6 endpoint monitoring support
                    hostEntry = await System.Net.Dns.GetHostEntryAsync(host, AddressFamily.InterNetwork);

                    if (hostEntry == null || hostEntry.AddressList?.Length == 0)
                    {
                        _logService.LogInfo(string.Format("Failed to resolve {0}", host));
                        hostEntry = null;
                    }
                    break;
                }
                catch (SocketException ex)
                {
                    var exceptionMessage = ex.Message;

                    // Fail loop if we get a valid response, but special "couldn't resolve" code
                    if (exceptionMessage.ToLower().Contains("no such host is known") || exceptionMessage.ToLower().Contains("the requested name is valid, but no data of the requested type was found"))
                    {
                        _logService.LogError(string.Format("Socket exception: {0} App does not support to retry resolving DNS for host {1}.", exceptionMessage, host));
                        break;
                    }

                    // Retry if we get another, more serious error
                    if (++retryCount < DNS_MAX_RETRIES)
                    {
                        _logService.LogInfo(string.Format("Socket Exception: {0} Retry DNS {1} after {2}ms delay for host {3}", exceptionMessage, retryCount, DNS_RETRY_DELAY, host));

                        await Task.Delay(DNS_RETRY_DELAY);
                    }
                    else
                    {
                        _logService.LogError(string.Format("Exceeded DNS socket error max retries. Exception {0}", ex.ToString()));
                        break;
                    }
                }
                catch (Exception e)
                {
                    // We don't need to count retries on a non-socket error, as the DNS request is too quick to be missing the DNS
                    _logService.LogError(string.Format("Exception {0}", e.ToString()));
                    break;
                }
            }
            return hostEntry;
        }

        // Attempt to remove stale DNS from the cache
        private void ClearDnsCacheEntry(string host)
        {
            try
            {
                // A zero return is treated as the name not being in the cache. Any other value
                // means it was removed.
                if (DnsFlushResolverCacheEntry(host) == 0)
                {
                    // failed
                    _logService.LogInfo($"ClearDnsCacheEntry {host} was not in cache");
                }
                else
                {
                    _logService.LogInfo($"ClearDnsCacheEntry {host} was cleared from cache");
                }

            }
            catch (Exception e)
            {
                _logService.LogError($"Exception: {e}");
            }
        }


        /// <summary>
        /// Refreshes all monitored hosts every interval until the token is cancelled. Cancellation
        /// during the delay arrives as OperationCanceledException and ends the loop. Any other
        /// exception is logged and the loop keeps going, so one failed pass never stops monitoring.
        /// </summary>
        public async Task PollTimer(int interval, CancellationToken token)
        {
            while (true)
            {
                try
                {
                    if (token.IsCancellationRequested)
                    {
                        _logService.LogInfo("Cancellation Requested");
                        break;
                    }

                    await Task.Delay(interval, token);

                    // 1. Loop through the monitored hosts. 
                    // 2. For every host, call DnsRefresh, which drives the stale 
                    //    DNS cache flush, and (if needed) driving up the veracity
                    //    of PS IPs.
                   await DnsRefresh(token);
                }
                catch (OperationCanceledException ex)
                {
                    _logService.LogInfo($"Canceled Exception {ex.ToString()}");
                    break;
                }
                catch (Exception e)
                {
                    _logService.LogError($"Exception {e.ToString()}");
                }
            }
        }
        #endregion

        #region Add/Remove NRPT DNS Rules

        // Adding nrpt for DNS enrollment apps
        public Task<bool> AddNrptForDomain(AppData appData, List<DnsInfo> dnsInfos, ApplicationFlowInfo flowInfo)
        {
            try
            {
                //This could be new app, we should clear nrpt names
                flowInfo.ApplicationFilterInfo.NrptNames.Clear();
                // Due to weird deserialization issue in google.protobuff, convert to list and thus we can change the whole list in the loop
                // Update found hosts with dns info
                List<DestinationDetails> destinationDetails = new List<DestinationDetails>(appData.application_access.network_access.destination_details);
                foreach (DestinationDetails destinationDetail in destinationDetails)
                {
                    // First resolve the real domain for the hosts
                    // For now just find first match and ignore remaining to continue
                    (var targetDomain, var dnsInfo) = FlowService.FindDnsInfoForHost(destinationDetail.destination, dnsInfos);
                    if (targetDomain != null && dnsInfos != null)
                    {
                        // Add all with and without sub domain (depending on config of dns info)
                        string subDomain = "." + targetDomain;
                        List<string> namespaces = new List<string>();
                        namespaces.Add(subDomain);
                        namespaces.Add(targetDomain);

                        foreach (string nameSpace in namespaces)
                        {
                            Dictionary<string, List<string>> allRules = GetAllNrptRuleByNamespace(new List<string>() { nameSpace});
                            List<string> allLocalRules = allRules["local"];
                            List<string> allGlobalRules = allRules["global"];
                            // If already present in one of the local rules quit
                            if (allLocalRules.Count > 0)
                            {
                                foreach (string ruleName in allLocalRules)
                                {
                                    _logService.LogInfo("Found for namespace " + nameSpace + " rules " + string.Join(",", allLocalRules));

                                    Dictionary<string, object> resultLocalNRPTRuleInfo = ReadNRPTValuesByID(ruleName, false);
                                    if (resultLocalNRPTRuleInfo.ContainsKey(nrptRuleServersName))
                                    {
                                        // Copy over servers and only local dns servers if they match all servers
                                        List<string> localServers = resultLocalNRPTRuleInfo[nrptRuleServersName].ToString().Split(";").ToList();
                                        _logService.LogInfo($"For namespace {nameSpace} found {string.Join(",", allLocalRules)} rules, check if these rules could be applicable");
                                        // clear local dns servers, only assign when all local dns servers are found
                                        List<string> localDnsServers = new List<string>();
                                  
                                        for (int i = 0;i < localServers.Count;i++)
                                        {
                                            string localServer = localServers[i];
                                            _logService.LogInfo($"For namespace {nameSpace} try allocate {localServer} of nrpt rules {string.Join(",", allLocalRules)}");
                                            // Servers are paired by position with dnsInfo.servers.
                                            // A server with no counterpart there, or one failed
                                            // allocation, discards every address allocated so far,
                                            // so a rule is reused completely or not at all.
                                            if (i < dnsInfo.servers?.Count && TunnelService.GetInstance.TryAllocateCnatAddress(localServer, dnsInfo.servers[i]))
                                            {
                                                localDnsServers.Add(localServer);
                                                _logService.LogInfo("For namespace " + nameSpace + " reuse cnat address " + localServer);
                                            }
                                            else
                                            {
                                                _logService.LogInfo($"For namespace {nameSpace} cannot reuse cnat address {localServer}, should not use this nrpt rule {ruleName}");
                                                localDnsServers.Clear();
                                                break;
                                            }
                                        }
                                        dnsInfo.localDnsServers = localDnsServers;

                                        // If no cnat server or count not match, we should create new nrpt rule
                                        if (dnsInfo.localDnsServers == null || dnsInfo.servers == null || dnsInfo.localDnsServers.Count != dnsInfo.servers.Count)
                                        {
                                            _logService.LogInfo("For namespace " + nameSpace + " local dns count is not equal to server count, should create new nrpt");
                                            localDnsServers.Clear();
                                        }

                                            List<Task> copyNrptRuleTasks = new List<Task>();
                                            if (dnsInfo.localDnsServers != null && dnsInfo.localDnsServers.Count != 0)
                                            {
                                                _logService.LogInfo("For namespace " + nameSpace + " could use servers of rule " + ruleName);

                                                AddNrptRuleToFlow(flowInfo, ruleName);
                                                // If load from file, we should copy the rule to gp even already in gp, which may not existed due to some bugs
                                                // Bug fix of issue OE-9924
                                                if (_isWriteAsGp && !allGlobalRules.Contains(ruleName))
                                                {
                                                    copyNrptRuleTasks.Add(CopyNRPTRule(ruleName));
                                                }
                                                if (copyNrptRuleTasks.Count > 0)
                                                {
                                                    Task.WaitAll(copyNrptRuleTasks.ToArray());
                                                    RefreshPolicy();
                                                }
                                                // This break leaves the loop over local rules.
                                                // The first rule that matches is used, and the
                                                // remaining rules are not examined, so they cannot
                                                // overwrite dnsInfo.localDnsServers.
                                                break;
                                            }

                                }
                            }
                            }

                            // Create a new nrpt for the resolved domain if none of its rules are compatible
                            if (allLocalRules.Count == 0 || dnsInfo.localDnsServers.Count == 0)
                            {
                                // Generate new rule name and local dns servers
                                // Note: The rule's LocalDnsServers are what we find in DNS and do not point to anything on our device.
                                string ruleName = System.Guid.NewGuid().ToString();

                                // These addresses are placed in the rule as its DNS servers. They
                                // are local carrier NAT addresses mapped to the real servers, not
                                // the real servers themselves.
                                dnsInfo.localDnsServers = TunnelService.GetInstance.FindFreeCarrierNatIp(dnsInfo.servers);

                                if (dnsInfo.localDnsServers != null && dnsInfo.servers != null)
                                {
                                    _logService.LogInfo($"For namespace {nameSpace} create cgnat ips {string.Join(",", dnsInfo.localDnsServers)} for servers {string.Join(",", dnsInfo.servers)}");
                                    // We need the nrpt rule ready before we go to gp, kernel will check immediately if rule name not empty and applies to website
                                    if (WriteNRPTRule(ruleName, dnsInfo.localDnsServers, new List<string>(){ nameSpace }, _isWriteAsGp))
                                    {
                                        AddNrptRuleToFlow(flowInfo, ruleName);

                                        RefreshPolicy();
                                    }
                                }
                                else
                                {
                                    _logService.LogInfo("For namespace " + nameSpace + " cannot create cgnat ips");
                                }
                            }
                        }
                    }
                }

                RefreshNRPTRules();

                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                _logService.LogError($"AddNrptForDomain error: {ex}");
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Records that the app uses the rule and adds the rule to the app's NRPT names, without
        /// duplicates. When this call adds the first rule to an empty map, the policy notification
        /// loop, the registry watchers and the NLA setting are started. Starting them only then is
        /// what keeps them from being started more than once while rules exist.
        /// </summary>
        private void AddNrptRuleToFlow(ApplicationFlowInfo flowInfo, string rule)
        {
            bool isFirstRule = _nrptRules.Count == 0;
            if (!_nrptRules.ContainsKey(rule))
            {
                _logService.LogInfo("Adding appid " +  flowInfo.ApplicationId + " to new nrpt list for rule " + rule);
                lock (_registryLock)
                {
                    _nrptRules.Add(rule, new List<string>() { flowInfo.ApplicationId });
                }
            }
            else
            {
                if (_nrptRules.TryGetValue(rule, out List<string> nrptApps) && !nrptApps.Contains(flowInfo.ApplicationId))
                {
                    _logService.LogInfo("Adding appid " + flowInfo.ApplicationId + " to existing nrpt list for rule " + rule);
                    nrptApps.Add(flowInfo.ApplicationId);
                }
            }
            if (!flowInfo.ApplicationFilterInfo.NrptNames.Contains(rule))
            {
                _logService.LogInfo("Add rule " + rule + " to NRPT names of " + flowInfo.ApplicationId);
                flowInfo.ApplicationFilterInfo.NrptNames.Add(rule);
            }
            if (isFirstRule)
            {
                // RegisterGPDnsClientChange blocks in a wait loop until unregistered, so it is run
                // on a worker thread and not awaited.
                Task _ = Task.Run(() => RegisterGPDnsClientChange(POLL_TIMER_INTERVAL_SECONDS * 1000));
                RegisterGpRegChange();

                SetNLABehaviorReg();
                RegisterNLABehaviorRegChange();
            }
        }

        /// <summary>
        /// Detaches the app from each rule it uses. The last app using a rule deletes the rule and
        /// frees its carrier NAT addresses, except those still in use by another app's DNS info. A
        /// rule shared with other apps only loses this app's id. Once no rules remain, the
        /// notification loop and the watchers are stopped.
        /// </summary>
        public Task<bool> RemoveAllNrptRuleAdded(ApplicationFlowInfo flowInfo, FlowData flowData)
        {
            try
            {
                lock (_registryLock)
                {
                    List<string> flowNrptNames = flowInfo.ApplicationFilterInfo.NrptNames;

                    List<string> nrptNameRemoved = new List<string>();
                    if (flowNrptNames.Count > 0)
                    {
                        foreach (string nrptName in flowNrptNames)
                        {
                            if (_nrptRules.ContainsKey(nrptName) && _nrptRules.TryGetValue(nrptName, out List<string> nrptApps))
                            {
                                nrptNameRemoved.Add(nrptName);
                                // There is only one in the list, delete the rule
                                if (nrptApps.Count == 1 && DelRuleKey(nrptName, _isWriteAsGp))
                                {
                                    _logService.LogInfo("Deleted rule " + nrptName + " out of NRPT names of " + flowInfo.ApplicationId);

                                    // Remove cnat address of this rule if its cnat address is not in use by other connection
                                    if (flowInfo.DnsInfoInUse != null)
                                    {
                                        foreach (string cnatAddress in flowInfo.DnsInfoInUse.localDnsServers)
                                        {
                                            // Check if it is in use by other app
                                            bool canBeFreed = true;
                                            foreach (var otherFlowInfo in flowData.applicationFlowInfo.Values)
                                            {
                                                if (!otherFlowInfo.ApplicationId.Equals(flowInfo.ApplicationId) && otherFlowInfo.DnsInfoInUse != null && 
                                                    otherFlowInfo.DnsInfoInUse.localDnsServers != null && otherFlowInfo.DnsInfoInUse.localDnsServers.Contains(cnatAddress))
                                                {
                                                    _logService.LogInfo($"Cgnat address of {cnatAddress} is in use by other app {otherFlowInfo.ApplicationName}, should not free it");
                                                    canBeFreed = false;
                                                    break;
                                                }
                                            }
                                            if (canBeFreed)
                                            {
                                                _logService.LogInfo("Free local dns server " + cnatAddress);
                                                TunnelService.GetInstance.FreeCnatAddress(cnatAddress);
                                            }
                                        }
                                        flowInfo.DnsInfoInUse.localDnsServers.Clear();
                                    }
                                    _nrptRules.Remove(nrptName);
                                }
                                // More than one, only remove the the app id in the value
                                else if (nrptApps.Count > 1)
                                {
                                    _logService.LogInfo("Deleted app " + flowInfo.ApplicationName + " out of list app ids of nrpt rule " + nrptName);
                                    nrptApps.Remove(flowInfo.ApplicationId);

                                    flowInfo.DnsInfoInUse?.localDnsServers.Clear();
                                }
                            }
                        }

                        // Delete rules first, refresh policy and then remove from flowNrptNames, which will remove flow from server hosts mapping
                        flowNrptNames.RemoveAll(x => nrptNameRemoved.Contains(x));

                        RefreshPolicy();
                        RefreshNRPTRules();
                    }
                }
                // Runs outside _registryLock. The _isUnRegis check keeps this teardown from
                // running when the watchers were never registered, or were already stopped.
                if (_nrptRules.Count == 0 && !_isUnRegis)
                {
                    UnRegisterGPDnsClientChange();
                    watcherForGpRegExist.Stop();
                    if (watcherForGpRuleChange != null)
                    {
                        watcherForGpRuleChange.Stop();
                    }
                    if (watcherForNLABehaviorChange != null)
                    {
                        watcherForNLABehaviorChange.Stop();
                    }
                }
                


                return Task.FromResult(true);
            }
            catch (Exception e)
            {
                _logService.LogError(e.Message);
                return Task.FromResult(false);
            }
        }


        /// <summary>
        /// Forces a machine policy refresh so rule changes under the policy key reach the DNS
        /// client. A failure is only logged.
        /// </summary>
        public void RefreshPolicy()
        {
            if (!RefreshPolicyEx(true, RP_FORCE))
            {
                int error = Marshal.GetLastWin32Error();
                _logService.LogError($"Error refreshing group policy. Error code: {error}");
            }
            else
            {
                _logService.LogInfo("Group policy refreshed successfully.");
            }
        }

        /// <summary>
        /// Blocks the calling thread until UnRegisterGPDnsClientChange is called. The event is
        /// manual-reset and is waited on for at most one interval, so an unregister request is seen
        /// within 60 seconds. Each signal re-reads the policy mode and mirrors the rules if needed,
        /// then resets the event. A failed reset ends the loop and closes the handle.
        /// </summary>
        private Task RegisterGPDnsClientChange(int interval)
        {
            _isUnRegis = false;
            // The event handle is reused if it is still open, so a second start does not create a
            // new event.
            if (_hEvent == IntPtr.Zero)
            {
                _hEvent = CreateEvent(IntPtr.Zero, true, false, null);
                if (_hEvent == IntPtr.Zero)
                {
                    _logService.LogError("Error creating event object.");
                    return Task.CompletedTask;
                }
            }

            if (RegisterGPNotification(_hEvent, true))
            {
                _logService.LogInfo($"Registered for computer policy change notifications.");
                do
                {
                    // Check if the object is signaled
                    uint waitResult = WaitForSingleObject(_hEvent, interval);
                    if (waitResult == WAIT_OBJECT_0 && !_isUnRegis)
                    {
                        HandleDnsPoliciesChange();

                        if (!ResetEvent(_hEvent))
                        {
                            _logService.LogError($"Failed to reset event state. Error code: {Marshal.GetLastWin32Error()}");
                            break;
                        }
                    }
                } while (!_isUnRegis);
                CloseHandle(_hEvent);
                _hEvent = IntPtr.Zero;
            }
            else
            {
                _logService.LogError($"Failed to register for notifications. Error code: {Marshal.GetLastWin32Error()}");
            }
            return Task.CompletedTask;
        }

        private void UnRegisterGPDnsClientChange()
        {
            _logService.LogInfo("UnRegister GPDnsClient Change");
            _isUnRegis = true;
        }

        /// <summary>
        /// Runs after a machine policy change. When mirroring is now required, every known rule is
        /// copied to the policy key and the policy is refreshed. When it is not required, nothing
        /// is removed.
        /// </summary>
        public void HandleDnsPoliciesChange()
        {
            _isWriteAsGp = DetectWriteAsGP();
            _logService.LogInfo($"HandleDnsPoliciesChange _isWriteAsGp: {_isWriteAsGp}");
            if (_isWriteAsGp)
            {
                // copy NRPT Rule in Local to Global, when there is change in DnsPolicyConfig
                lock (_registryLock)
                {
                    if (CopyNRPTRulesToGP(new List<string>(_nrptRules.Keys)))
                    {
                        RefreshPolicy();
                        RefreshNRPTRules();
                    }
                }
            }
        }

        /// <summary>
        /// Chooses the watchers from the current state. When mirroring is on, the rules are copied
        /// now and both the rule key and the DNSClient key are watched. When it is off, the
        /// DNSClient key is watched if it exists. Otherwise its parent key is watched until
        /// DNSClient appears.
        /// </summary>
        public void RegisterGpRegChange()
        {
            if (_isWriteAsGp)
            {
                _logService.LogInfo("GP reg exist copy NRPT Rule in Local to Global!!!");
                lock (_registryLock)
                {
                    if (CopyNRPTRulesToGP(new List<string>(_nrptRules.Keys)))
                    {
                        RefreshPolicy();
                        RefreshNRPTRules();
                    }
                }
                RegisterGpRuleRegChange();
                RegisterGpRegExist();
            }
            else
            {
                if (_registryService.ExistInRegistry("SOFTWARE\\Policies\\Microsoft\\Windows NT\\DNSClient"))
                {
                    RegisterGpRegExist();
                }
                else
                {
                    RegisterDnsConfGpRegExist();
                }
            }
        }

        /// <summary>
        ///  If HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows NT\DNSClient does not exist
        ///  We need to register \SOFTWARE\Policies\Microsoft\Windows NT to wait for the Windows NT to exist
        ///  When we go to write the registry, DnsPolicyConfig subkey will be automatically created
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Watcher_HandleDnsConfGpRegExist(object sender, EventArrivedEventArgs e)
        {
            if (_registryService.ExistInRegistry("SOFTWARE\\Policies\\Microsoft\\Windows NT\\DNSClient"))
            {
                watcherForGpRegExist.Stop();
                RegisterGpRegExist();
            }
        }

        // Handle the event for DNSClient registry key
        private void Watcher_HandleGpRegExist(object sender, EventArrivedEventArgs e)
        {
            // When user remove GPO content with gpedit.msc, it will delete DNSClients key event if it is in DnsPolicyConfig key path
            // We should still check if SOFTWARE\Policies\Microsoft\Windows NT\DNSClient exists, so that can prevents this not expected case
            if (!_registryService.ExistInRegistry("SOFTWARE\\Policies\\Microsoft\\Windows NT\\DNSClient"))
            {
                _isWriteAsGp = false;
                watcherForGpRegExist.Stop();
                if (_isWatcherForGpRuleChange)
                {
                    watcherForGpRuleChange.Stop();
                }
                RegisterDnsConfGpRegExist();
                return;
            }
            _isWriteAsGp = DetectWriteAsGP();
            if (!_isWriteAsGp)
            {
                if (_isWatcherForGpRuleChange)
                {
                    watcherForGpRuleChange.Stop();
                }
                return;
            }
            // Starts mirroring when policy becomes required while the rule key is not yet watched.
            // When it is already watched, its own handler does the copying.
            if (!_isWatcherForGpRuleChange)
            {
                lock (_registryLock)
                {
                    _logService.LogInfo("GP reg exist copy NRPT Rule in Local to Global!!!");
                    if (CopyNRPTRulesToGP(new List<string>(_nrptRules.Keys)))
                    {
                        RefreshPolicy();
                        RefreshNRPTRules();
                    }
                }
                RegisterGpRuleRegChange();
            }
        }

        /// <summary>
        /// Any change under DnsPolicyConfig, including removal of mirrored rules by someone else,
        /// triggers a fresh copy of all known rules, so the mirrored set is put back.
        /// </summary>
        private void Watcher_HandleGpRuleRegChange(object sender, EventArrivedEventArgs e)
        {
            if (!_registryService.ExistInRegistry("SOFTWARE\\Policies\\Microsoft\\Windows NT\\DNSClient\\DnsPolicyConfig"))
            {
                return;
            }
            lock (_registryLock)
            {
                _logService.LogInfo("GP reg exist copy NRPT Rule in Local to Global!!!");
                if (CopyNRPTRulesToGP(new List<string>(_nrptRules.Keys)))
                {
                    RefreshPolicy();
                    RefreshNRPTRules();
                }
            }
        }

        private void RegisterDnsConfGpRegExist()
        {

            try
            {
                _logService.LogInfo("Register Gp reg exist!!!");
                // WQL string literals need their backslashes escaped, so each path separator is
                // written as four backslashes in C#, which gives two in the query text.
                string query = "SELECT * FROM RegistryKeyChangeEvent WHERE Hive = 'HKEY_LOCAL_MACHINE' " +
                "AND KeyPath = 'SOFTWARE\\\\Policies\\\\Microsoft\\\\Windows NT'";
                WqlEventQuery wqlEventQuery = new WqlEventQuery(query);
                watcherForGpRegExist = new ManagementEventWatcher(wqlEventQuery);
                watcherForGpRegExist.EventArrived += new EventArrivedEventHandler(Watcher_HandleDnsConfGpRegExist);
                watcherForGpRegExist.Start();
            }
            catch (ManagementException e)
            {
                _logService.LogError("An error occurred while trying to receive an event: " + e.Message);
            }
        }

        private void RegisterGpRegExist()
        {
            try
            {
                _logService.LogInfo("Register Gp reg exist!!!");
                string query = "SELECT * FROM RegistryKeyChangeEvent WHERE Hive = 'HKEY_LOCAL_MACHINE' " +
                "AND KeyPath = 'SOFTWARE\\\\Policies\\\\Microsoft\\\\Windows NT\\\\DNSClient'";
                WqlEventQuery wqlEventQuery = new WqlEventQuery(query);
                watcherForGpRegExist = new ManagementEventWatcher(wqlEventQuery);
                watcherForGpRegExist.EventArrived += new EventArrivedEventHandler(Watcher_HandleGpRegExist);

                watcherForGpRegExist.Start();
            }
            catch (ManagementException e)
            {
                _logService.LogError("An error occurred while trying to receive an event: " + e.Message);
            }
        }

        private void RegisterGpRuleRegChange()
        {
            try
            {
                _logService.LogInfo("Register NRPT Rule in reg change!!!");
                string query = "SELECT * FROM RegistryKeyChangeEvent WHERE Hive = 'HKEY_LOCAL_MACHINE' " +
                "AND KeyPath = 'SOFTWARE\\\\Policies\\\\Microsoft\\\\Windows NT\\\\DNSClient\\\\DnsPolicyConfig'";
                WqlEventQuery wqlEventQuery = new WqlEventQuery(query);
                watcherForGpRuleChange = new ManagementEventWatcher(wqlEventQuery);
                watcherForGpRuleChange.EventArrived += new EventArrivedEventHandler(Watcher_HandleGpRuleRegChange);
                watcherForGpRuleChange.Start();

                // The Stopped handler is attached after Start, and it clears the flag. That flag
                // is what lets the DNSClient handler decide whether to start this watcher again.
                watcherForGpRuleChange.Stopped += new StoppedEventHandler(WatcherForGpRuleChange_Stopped);
                _isWatcherForGpRuleChange = true;
            }
            catch (ManagementException e)
            {
                _logService.LogError("An error occurred while trying to receive an event: " + e.Message);
            }
        }

        private void WatcherForGpRuleChange_Stopped(object sender, StoppedEventArgs e)
        {
            _isWatcherForGpRuleChange = false;
        }

        /// <summary>
        /// Rebuilds the rule-to-app map from the stored flow data, for example after a restart.
        /// When any rule exists, the policy loop and the registry watchers are started again.
        /// Unlike AddNrptRuleToFlow, this does not set or watch the NLA value.
        /// </summary>
        public void InitNRPTRulesFromApplicationFlowInfos(FlowData flowData)
        {
            // A snapshot of the entries is iterated, so the flow data can change while this runs.
            foreach (KeyValuePair<string,ApplicationFlowInfo> flowInfoEntry in flowData.applicationFlowInfo.ToList())
            {

                ApplicationFlowInfo flowInfo = flowInfoEntry.Value;
                string appId = flowInfoEntry.Key;


                List<string> flowNrptNames = flowInfo.ApplicationFilterInfo.NrptNames;
                if (flowNrptNames.Count > 0)
                {
                   foreach (string nrptName in flowNrptNames)
                        {
                            if (!_nrptRules.ContainsKey(nrptName))
                            {
                                _logService.LogInfo($"Adding appid {appId} of app {flowInfo.ApplicationName} to new nrpt list for rule {nrptName}");
                                _nrptRules.Add(nrptName, new List<string>() { appId });
                            }

                            if (_nrptRules.TryGetValue(nrptName, out List<string> nrptApps) && !nrptApps.Contains(appId))
                            {
                                _logService.LogInfo($"Adding appid {appId} of app {flowInfo.ApplicationName}  to existing nrpt list for rule {nrptName}");
                                nrptApps.Add(appId);
                            }

                        }
                    }
                }

                if (_nrptRules.Count > 0)
                {
                    Task _ = Task.Run(() => RegisterGPDnsClientChange(POLL_TIMER_INTERVAL_SECONDS * 1000));
                    RegisterGpRegChange();
                }
            }



        // MDE-11709
        private void RegisterNLABehaviorRegChange()
        {
            try
            {
                _logService.LogInfo("Register NLA behavior in reg change!!!");
                string query = $"SELECT * FROM RegistryKeyChangeEvent WHERE Hive = 'HKEY_LOCAL_MACHINE' " +
                $"AND KeyPath = 'SYSTEM\\\\CurrentControlSet\\\\Services\\\\NlaSvc\\\\Parameters'";

                WqlEventQuery wqlEventQuery = new WqlEventQuery(query);
                watcherForNLABehaviorChange = new ManagementEventWatcher(wqlEventQuery);
                watcherForNLABehaviorChange.EventArrived += new EventArrivedEventHandler(Watcher_HandleNLABehaviorRegChange);
                watcherForNLABehaviorChange.Start();
            }
            catch (ManagementException e)
            {
                _logService.LogError("An error occurred while trying to receive an event: " + e.Message);
            }
        }

        private void Watcher_HandleNLABehaviorRegChange(object sender, EventArrivedEventArgs e)
        {
            _logService.LogInfo("Handle NLA behavior in reg change!!!");
            SetNLABehaviorReg();
        }

        // Sets the registry entry AlwaysExpectDomainController
        // This is not for use on Windows Web Client, because disabling captive portal is preferred 
        // But we do know that there are special corporate environments that require this, including third-party inspection agents like vShield
        private void SetNLABehaviorReg()
        {
            // Opens the key for writing before taking the lock. If the key cannot be opened
            // (null), nothing is done. The value is written only when it is missing or is not 1,
            // so the registry watcher's own event after this write does not cause another write.
            // The key handle is never disposed here.
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\NlaSvc\Parameters", true); 
            lock (_registryLock)
            {
                if (rk != null)
                {
                    Object currentValue = rk.GetValue("AlwaysExpectDomainController");

                    if (currentValue == null || !currentValue.ToString().Equals("1"))
                    {
                        rk.SetValue("AlwaysExpectDomainController", 1, RegistryValueKind.DWord);

                    }
                }
           }
        }
        #endregion

    }
}
