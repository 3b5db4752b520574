/*
 * Keeps Windows Filtering Platform state in step with per-application and DNS flows. It adds a DNS
 * flow, removes an app's filters and provider contexts, removes the app's share of DNS flows,
 * replaces an app's flow and tears the engine down. Each engine change runs in one transaction on
 * engineHandle while _transactionLock is held, so only one transaction is open at a time. Filters
 * are made writable with UpdateFilterAccessControl before a transaction and locked again
 * afterwards. UpdateApplicationFlow adds the new flow before it removes the old one, and it passes
 * removeEncapFilter false so the old encapsulation entries stay.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Vanara.Extensions;
using Vanara.InteropServices;
using Vanara.PInvoke;
using static Vanara.PInvoke.FwpUClnt;
using Microsoft.Extensions.Logging;
using RenbeRel.Models;

namespace RenbeRel.Services
{
    public partial class FlowService
    {
        /// <summary>
        /// Registers a DNS flow in one transaction: a general provider context holding the blob
        /// from CreateDnsFlowContext, three callout filters, and the local DNS servers added to the
        /// encapsulation filter as UDP port 53 destinations under dnsInfo.id. It returns true only
        /// after the commit. flowInfo and dnsFlow are changed only after that point, so on any
        /// false return neither object has changed.
        /// </summary>
        public bool ImplementationAddDnsFlow(ApplicationFlowInfo flowInfo, DnsInfo dnsInfo, DnsFlow dnsFlow)
        {
            lock (_transactionLock)
            {
                ulong id;
                // Runtime filter ids are gathered here as each add succeeds, and they are copied
                // into dnsFlow only once the commit has gone through.
                List<ulong> filterKeys = new List<ulong>();
                try
                {
                    _logService.LogInfo($"Start implementation add Dns flow for app {flowInfo.ApplicationName}!!!");
                    // Access to the shared encapsulation filter is opened before the transaction
                    // begins and closed again in the finally block, on every exit.
                    UpdateFilterAccessControl(MPA_TRANSPORT_ENCAPS_FILTER_V4, true);
                    // Flags of 0 open a read-write transaction. From here on, every failure path
                    // must abort it before returning; the return just below needs no abort because
                    // the begin itself failed.
                    var win32Error = FwpmTransactionBegin0(engineHandle, 0);
                    if (win32Error != Win32Error.ERROR_SUCCESS)
                    {
                        _logService.LogError($"Start add DNS flow failed for app {flowInfo.ApplicationName} with error code: {win32Error}");
                        return false;
                    }
                    FWP_BYTE_BLOB data = default;
                    // CreateDnsFlowContext returns the blob buffer and reports its length through
                    // size, which becomes the blob's size field.
                    data.data = CreateDnsFlowContext(flowInfo, dnsInfo, out int size);
                    data.size = (uint)size;
                    FWPM_PROVIDER_CONTEXT0 providerContext = default;
                    // A fresh key on each call gives every DNS flow its own context. The key is
                    // kept in dnsFlow so that RemoveDnsFlow can later delete the context by key.
                    providerContext.providerContextKey = Guid.NewGuid();
                    // providerKey and dataBuffer are pointer fields, so PROVIDER_KEY and the blob
                    // struct are marshalled into CoTaskMem buffers for the engine to read during
                    // the add.
                    providerContext.providerKey = InteropExtensions.MarshalToPtr(PROVIDER_KEY, Marshal.AllocCoTaskMem, out _);
                    providerContext.type = FWPM_PROVIDER_CONTEXT_TYPE.FWPM_GENERAL_CONTEXT;
                    providerContext.dataBuffer = InteropExtensions.MarshalToPtr(data, Marshal.AllocCoTaskMem, out _);
                    providerContext.displayData.name = $"MPA DNS provider context {providerContext.providerContextKey}";
                    win32Error = FwpmProviderContextAdd0(engineHandle, ref providerContext, SecurityDescriptor, out id);
                    if (win32Error != Win32Error.ERROR_SUCCESS)
                    {
                        _logService.LogError($"Add DNS provider context {providerContext.providerContextKey} for app {flowInfo.ApplicationName} failed with error code: {win32Error}");
                        FwpmTransactionAbort0(engineHandle);
                        return false;
                    }
                    _logService.LogInfo($"Add DNS provider context {providerContext.providerContextKey} for app {flowInfo.ApplicationName} success with code: {win32Error}");
                    // Each tuple is (layer, callout key, addresses the filter matches). The
                    // connect-redirect and flow-established filters match the local DNS servers,
                    // while the inbound transport filter matches dnsInfo.servers.
                    var transport4Callouts = new[]
                    {
                        (FWPM_LAYER_ALE_CONNECT_REDIRECT_V4, DNS_FLOW_ALE_CONNECT_REDIRECT_CALLOUT_V4, dnsInfo.localDnsServers),
                        (FWPM_LAYER_ALE_FLOW_ESTABLISHED_V4, DNS_FLOW_ALE_FLOW_ESTABLISHED_CALLOUT_V4, dnsInfo.localDnsServers),
                        (FWPM_LAYER_INBOUND_TRANSPORT_V4, MPA_INBOUND_TRANSPORT_CALLOUT_V4, dnsInfo.servers)
                    };
                    foreach (var callout in transport4Callouts)
                    {
                        // All three filters carry dnsInfo.id and the new provider context key,
                        // which binds them to the context added above.
                        FWPM_FILTER0 filter = CreateDnsFlowFilter(callout.Item1, callout.Item2, dnsInfo.id, providerContext.providerContextKey, callout.Item3);
                        win32Error = (Win32Error)FwpmFilterAdd0(engineHandle, ref filter, (IntPtr)SecurityDescriptor, out ulong filterKey);
                        if (win32Error != Win32Error.ERROR_SUCCESS)
                        {
                            _logService.LogError($"Add DNS flow filter to layer {callout.Item1} for app {flowInfo.ApplicationName} with callout key {callout.Item2} failed with error code: {win32Error}");
                            FwpmTransactionAbort0(engineHandle);
                            // The abort rolls back every filter added so far in this transaction,
                            // so the ids collected up to here no longer name anything in the
                            // engine.
                            filterKeys.Clear();
                            return false;
                        }
                        _logService.LogInfo($"Add DNS flow filter to layer {callout.Item1} for app {flowInfo.ApplicationName} with callout key {callout.Item2} success with code: {win32Error}");
                        filterKeys.Add(filterKey);

                    }

                    // A throwaway flow is built only to feed UpdatePacketEncapFilter, with one
                    // destination per local DNS server. For example, two local servers give two
                    // UDP/53 entries.
                    ApplicationFlowInfo appFlowInfo = new ApplicationFlowInfo();
                    appFlowInfo.ApplicationId = dnsInfo.id;
                    foreach (var ip in dnsInfo.localDnsServers)
                    {
                        DestinationDetails destinationDetails = new DestinationDetails()
                        {
                            destination = ip,
                            protocol = "UDP",
                            ports = "53"
                        };
                        appFlowInfo.DestinationDetails.Add(destinationDetails);
                    }
                    // Passing true adds these destinations. On failure the abort also undoes the
                    // provider context and the three filters from this transaction.
                    win32Error = UpdatePacketEncapFilter(appFlowInfo, true);
                    if (win32Error != Win32Error.ERROR_SUCCESS)
                    {
                        _logService.LogInfo($"Add application flow fail for app {flowInfo.ApplicationName} due to update packet encap filter fail. Error: {win32Error}");
                        FwpmTransactionAbort0(engineHandle);
                        filterKeys.Clear();
                        return false;
                    }

                    win32Error = FwpmTransactionCommit0(engineHandle);
                    if (win32Error != Win32Error.ERROR_SUCCESS)
                    {
                        _logService.LogError($"End add DNS flow failed for app {flowInfo.ApplicationName} with error code: {win32Error}");
                        FwpmTransactionAbort0(engineHandle);
                        filterKeys.Clear();
                        return false;
                    }

                    // The app now lists this DNS id, and RemoveDnsFlow later walks these ids to
                    // find their entries in _dnsFlows.
                    flowInfo.ApplicationFilterInfo.DnsInfoIds.Add(dnsInfo.id);

                    dnsFlow.FilterIds.AddRange(filterKeys);
                    dnsFlow.ProviderContextKey = providerContext.providerContextKey;
                    _logService.LogInfo($"Implementation add Dns flow for app {flowInfo.ApplicationName} done!!!");
                    return true;
                }
                catch (Exception ex)
                {
                    // Any exception rolls back the open transaction. The abort's own result is not
                    // checked, so the method still returns false.
                    FwpmTransactionAbort0(engineHandle);
                    _logService.LogError(ex.ToString());
                    return false;
                }
                finally
                {
                    // This runs after every return above, including the early one when the begin
                    // fails, so access to the encapsulation filter is closed on every exit path.
                    UpdateFilterAccessControl(MPA_TRANSPORT_ENCAPS_FILTER_V4, false);
                }
            }
        }

        /// <summary>
        /// Deletes the app's filters by key and its provider contexts in one transaction, plus its
        /// encapsulation entries when removeEncapFilter is true. A failed delete of a single filter
        /// or context is only logged and does not stop the transaction. It returns true with the
        /// keys that were actually deleted, or false with an empty list when the transaction is
        /// aborted or throws; the early return after a failed begin also carries an empty list. The
        /// work runs synchronously and is wrapped in a completed task.
        /// </summary>
        public Task<(bool, ApplicationFilterInfo)> RemoveApplicationFlow(ApplicationFlowInfo flowInfo, bool removeEncapFilter = true)
        {
            _logService.LogInfo("Remove application flow for  app name " + flowInfo.ApplicationName + ", app id" + flowInfo.ApplicationId);
            // Holds only the keys whose delete call succeeded. The finally block uses this list to
            // decide which filters still exist and need their access closed.
            ApplicationFilterInfo removedFilters = new ApplicationFilterInfo()
            {
                FilterKeys = new List<Guid>()
            };
            lock (_transactionLock)
            {
                try
                {
                    // Access is opened for the encapsulation filter and for every filter of the
                    // app before the transaction begins, so the deletes below are allowed. The
                    // finally block closes it again on every filter that is still in the engine.
                    UpdateFilterAccessControl(MPA_TRANSPORT_ENCAPS_FILTER_V4, true);
                    foreach (var filter in flowInfo.ApplicationFilterInfo.FilterKeys)
                    {
                        UpdateFilterAccessControl(filter, true);
                    }
                    var win32Error = FwpmTransactionBegin0(engineHandle, 0);
                    if (win32Error != Win32Error.ERROR_SUCCESS)
                    {
                        _logService.LogError($"Start Remove application flow for app {flowInfo.ApplicationName} failed with error code: {win32Error}");
                        return Task.FromResult((false, removedFilters));
                    }
                    // A failed delete is logged and skipped, which leaves that key out of
                    // removedFilters so the caller keeps it.
                    foreach (var filterKey in flowInfo.ApplicationFilterInfo.FilterKeys)
                    {
                        win32Error = FwpmFilterDeleteByKey0(engineHandle, filterKey);
                        if (win32Error != Win32Error.ERROR_SUCCESS)
                        {
                            _logService.LogError($"Delete Filter {filterKey} for app {flowInfo.ApplicationName} failed with error code: {win32Error}");
                        }
                        else
                        {
                            _logService.LogError($"Delete Filter {filterKey} for app {flowInfo.ApplicationName} successful");
                            removedFilters.FilterKeys.Add(filterKey);
                        }
                    }

                    // Provider contexts are deleted after the filters that may refer to them.
                    foreach (var providerContextId in flowInfo.ApplicationFilterInfo.ProviderContextIds)
                    {
                        _logService.LogInfo($"Delete Provider Context with guid {providerContextId} for app {flowInfo.ApplicationName}");
                        win32Error = FwpmProviderContextDeleteByKey0(engineHandle, providerContextId);
                        if (win32Error != Win32Error.ERROR_SUCCESS)
                        {
                            _logService.LogError($"Delete Provider Context {flowInfo.ApplicationId} for app {flowInfo.ApplicationName} failed with error code: {win32Error}");
                        }
                    }
                    // UpdateApplicationFlow passes false here, so when an old flow is replaced its
                    // encapsulation entries are left in place.
                    if (removeEncapFilter)
                    {
                        _logService.LogError($"Proceed to delete encapsulate filter with key {MPA_TRANSPORT_ENCAPS_FILTER_V4} for app {flowInfo.ApplicationName}");
                        win32Error = UpdatePacketEncapFilter(flowInfo, false);
                        if (win32Error != Win32Error.ERROR_SUCCESS)
                        {
                            _logService.LogInfo($"Remove application flow for app {flowInfo.ApplicationName} fail due to update packet encap filter fail. Error: {win32Error}");
                            FwpmTransactionAbort0(engineHandle);
                            // The abort restores every filter deleted in this transaction, so the
                            // filters counted as removed exist again and get their access closed.
                            foreach (var removedFilter in removedFilters.FilterKeys)
                            {
                                UpdateFilterAccessControl(removedFilter, false);
                            }
                            // An empty list tells the caller that nothing was removed.
                            removedFilters.FilterKeys.Clear();
                            return Task.FromResult((false, removedFilters));
                        }
                    }

                    win32Error = FwpmTransactionCommit0(engineHandle);
                    if (win32Error != Win32Error.ERROR_SUCCESS)
                    {
                        _logService.LogError($"End Remove application flow for app {flowInfo.ApplicationName} failed with error code: {win32Error}");
                        // ThrowIfFailed turns a failed abort into an exception, which the catch
                        // block below logs and turns into a false result.
                        FwpmTransactionAbort0(engineHandle).ThrowIfFailed();
                        foreach (var removedFilter in removedFilters.FilterKeys)
                        {
                            UpdateFilterAccessControl(removedFilter, false);
                        }
                        removedFilters.FilterKeys.Clear();
                        return Task.FromResult((false, removedFilters));
                    }
                    // After a successful commit the deleted filters are gone, so the finally block
                    // closes access only on keys whose delete failed.
                    return Task.FromResult((true, removedFilters));
                }
                catch (Exception ex)
                {
                    _logService.LogError($"Remove application for app {flowInfo.ApplicationName} error, exception: {ex}");
                    FwpmTransactionAbort0(engineHandle);
                    removedFilters.FilterKeys.Clear();
                    return Task.FromResult((false, removedFilters));
                }
                finally
                {
                    // Keys found in removedFilters are skipped because they no longer exist after
                    // a commit. On the failure paths the list has been cleared, so every key gets
                    // its access closed.
                    foreach (var filter in flowInfo.ApplicationFilterInfo.FilterKeys)
                    {
                        if (!removedFilters.FilterKeys.Contains(filter))
                        {
                            UpdateFilterAccessControl(filter, false);
                        }
                    }
                    UpdateFilterAccessControl(MPA_TRANSPORT_ENCAPS_FILTER_V4, false);
                }
            }
        }

        /// <summary>
        /// Drops this app's share of each DNS flow it uses, in one transaction. A flow owned by a
        /// single app is torn down: its filters, provider context and encapsulation entries are
        /// deleted, and its id is queued for removal from _dnsFlows. A flow with several apps only
        /// loses this app's id. The method takes _dnsFlows before _transactionLock, and using that
        /// same order wherever both are taken avoids deadlock.
        /// </summary>
        public Task<bool> RemoveDnsFlow(ApplicationFlowInfo flowInfo)
        {
            lock (_dnsFlows)
            lock (_transactionLock)
            {
                _logService.LogInfo($"Start Remove DNS flow of app {flowInfo.ApplicationName}!!!");
                UpdateFilterAccessControl(MPA_TRANSPORT_ENCAPS_FILTER_V4, true);
                // With no try/finally here, the failure path closes access itself before
                // returning.
                var win32Error = FwpmTransactionBegin0(engineHandle, 0);
                if (win32Error != Win32Error.ERROR_SUCCESS)
                {
                    _logService.LogError($"Remove DNS flow of app {flowInfo.ApplicationName} failed with error code: {win32Error}");
                    UpdateFilterAccessControl(MPA_TRANSPORT_ENCAPS_FILTER_V4, false);
                    return Task.FromResult(false);
                }
                // Dictionary entries to drop are gathered during the loop and removed only after
                // the commit succeeds.
                List<String> deletedKeys = new List<string>();
                foreach (var item in flowInfo.ApplicationFilterInfo.DnsInfoIds)
                {
                    // Ids missing from _dnsFlows are skipped without a log entry.
                    if (_dnsFlows.TryGetValue(item, out var dnsFlow))
                    {
                        // A count of 1 means this app is the last user. For example,
                        // ApplicationIds {A} tears the flow down, while {A, B} only removes A. A
                        // count of 0 matches neither branch and leaves the entry alone.
                        if (dnsFlow.ApplicationIds.Count == 1)
                        {
                            deletedKeys.Add(item);
                            foreach (var filterId in dnsFlow.FilterIds)
                            {
                                // Filters that are already gone from the engine are skipped, so a
                                // missing filter does not lead to a failed delete.
                                win32Error = FwpmFilterGetById0(engineHandle, filterId, out SafeFwpmStruct<FwpUClnt.FWPM_FILTER0> _);
                                if (win32Error == Win32Error.ERROR_SUCCESS)
                                {
                                    win32Error = FwpmFilterDeleteById0(engineHandle, filterId);
                                    if (win32Error != Win32Error.ERROR_SUCCESS)
                                    {
                                        _logService.LogError($"Remove DNS flow of app {flowInfo.ApplicationName} failed with error code: {win32Error}");
                                    }
                                    else
                                    {
                                        _logService.LogInfo($"Remove DNS flow of app {flowInfo.ApplicationName} success with code: {win32Error}");
                                    }
                                }
                            }
                            // The context is deleted only after its filters have been handled. A
                            // failure is logged, and the loop goes on to the next DNS id.
                            win32Error = FwpmProviderContextDeleteByKey0(engineHandle, dnsFlow.ProviderContextKey);
                            if (win32Error != Win32Error.ERROR_SUCCESS)
                            {
                                _logService.LogError($"Delete DNS provider context {dnsFlow.ProviderContextKey} of app {flowInfo.ApplicationName} failed with error code: {win32Error}");
                            }
                            else
                            {
                                _logService.LogInfo($"Delete DNS provider context {dnsFlow.ProviderContextKey} of app {flowInfo.ApplicationName} success with code: {win32Error}");
                            }
                            // The local DNS servers were added to the encapsulation filter under the
                            // DNS id (ImplementationAddDnsFlow), so they go under that id too.
                            win32Error = UpdatePacketEncapFilter(new ApplicationFlowInfo { ApplicationId = item }, false);
                            if (win32Error != Win32Error.ERROR_SUCCESS)
                            {
                                _logService.LogError($"Remove DNS servers of dns flow {item} from packet encap filter failed with error code: {win32Error}");
                            }
                        }
                        else if (dnsFlow.ApplicationIds.Count > 1)
                        {
                            _logService.LogInfo($"Remove app {flowInfo.ApplicationName} - {flowInfo.ApplicationId} out of dns flows");
                            // Only the in-memory owner list changes here; the filters and context
                            // stay in the engine for the apps that remain.
                            dnsFlow.ApplicationIds.Remove(flowInfo.ApplicationId);
                        }
                    }
                }
                win32Error = FwpmTransactionCommit0(engineHandle);
                // Access is closed whether or not the commit succeeded, before the result is
                // checked.
                UpdateFilterAccessControl(MPA_TRANSPORT_ENCAPS_FILTER_V4, false);
                if (win32Error != Win32Error.ERROR_SUCCESS)
                {
                    _logService.LogError($"End Remove DNS flow of app {flowInfo.ApplicationName} failed with error code: {win32Error}");
                    return Task.FromResult(false);
                }
                // Reached only after a successful commit, so the dictionary drops only the flows
                // whose engine objects were removed in that transaction.
                foreach (var item in deletedKeys)
                {
                    _dnsFlows.Remove(item);
                }
                // Every id is cleared, including ids that were missing from _dnsFlows or are still
                // shared, because this app no longer uses any of them.
                flowInfo.ApplicationFilterInfo.DnsInfoIds.Clear();
                _logService.LogInfo($"End Remove DNS flow of app {flowInfo.ApplicationName} !!!");
                return Task.FromResult(true);
            }
        }

        /// <summary>
        /// Replaces an app's flow by adding the new one first and then removing a snapshot of the
        /// previous state, so the new filters exist before the old ones go. One fixed application
        /// id goes through AddSelectiveTrafficSteeringFlow with exempedList, and every other id
        /// goes through AddApplicationFlow. If the add fails nothing is removed and false is
        /// returned. A failed removal is only logged, and the result stays true.
        /// </summary>
        public async Task<bool> UpdateApplicationFlow(ApplicationFlowInfo flowInfo, List<string> exempedList)
        {
            _logService.LogInfo("Update application flow for app name " + flowInfo.ApplicationName + ", app id " + flowInfo.ApplicationId);
            // The snapshot is taken before the add, so RemoveApplicationFlow works on the filter
            // keys and provider contexts that existed before the update.
            var prevFlowInfo = flowInfo.Clone();
            var result = false;
            if (flowInfo.ApplicationId.Equals("B3F34B03-75D6-4ABB-8677-B15FE38DBB75"))
            {
                result = await AddSelectiveTrafficSteeringFlow(flowInfo, exempedList);
            }
            else
            {
                result = await AddApplicationFlow(flowInfo);
            }

            if (result)
            {
                (var removed, var removedFilters) = await RemoveApplicationFlow(prevFlowInfo, false);
                if (removed)
                {
                    // Keys that were actually deleted are taken out of flowInfo's list. For
                    // example, if it lists {a, b, c} and a and b were deleted, only {c} remains.
                    foreach (var removedFilter in removedFilters.FilterKeys)
                    {
                        if (flowInfo.ApplicationFilterInfo.FilterKeys.Contains(removedFilter))
                        {
                            flowInfo.ApplicationFilterInfo.FilterKeys.Remove(removedFilter);
                        }
                    }

                }
                else
                {
                    _logService.LogInfo("Remove old flow of application " + flowInfo.ApplicationId + " failed.");
                }
            }

            return result;
        }

        /// <summary>
        /// Both bypass methods do no work and return an already completed task.
        /// </summary>
        public static Task AddTsBypass()
        {
            return Task.CompletedTask;
        }

        public static Task RemoveTsBypass()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Deletes the sublayer, then the provider, then closes the engine handle. Each step logs
        /// its failure and carries on, so a failed delete does not stop the engine from being
        /// closed.
        /// </summary>
        public void CleanUp()
        {
            var err = FwpmSubLayerDeleteByKey0(this.engineHandle, SUBLAYER_KEY);
            if (err != Win32Error.ERROR_SUCCESS)
            {
                _logService.LogError($"Delete sublayer failed, error code: {err}");
            }

           err = FwpmProviderDeleteByKey0(this.engineHandle, PROVIDER_KEY);
            if (err != Win32Error.ERROR_SUCCESS)
            {
                _logService.LogError($"Delete provider failed, error code: {err}");
            }
            err = FwpmEngineClose0(this.engineHandle);
            if (err != Win32Error.ERROR_SUCCESS)
            {
                _logService.LogError($"Close engine failed, error code: {err}");
            }
        }

        /// <summary>
        /// Undoes a partial start-up: it aborts the transaction only when inTransaction is true and
        /// closes the engine only when engineOpened is true, so callers pass exactly what they have
        /// opened. Errors are logged, not thrown.
        /// </summary>
        private void HandleInitFailed(bool inTransaction, bool engineOpened)
        {
            _logService.LogInfo($"Abort Transaction and Close Engine");
            var err = (Win32Error)0;
            if (inTransaction)
            {
                err = FwpmTransactionAbort0(this.engineHandle);
                if (err != Win32Error.ERROR_SUCCESS)
                {
                    _logService.LogError($"Abort Transaction failed, error code: {err}");
                }
            }
            if (engineOpened)
            {
                err = FwpmEngineClose0(this.engineHandle);
                if (err != Win32Error.ERROR_SUCCESS)
                {
                    _logService.LogError($"Close engine failed, error code: {err}");
                }
            }
        }
    }
}
