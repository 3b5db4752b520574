/*
 * Registers application and traffic-steering flows with the Windows Filtering Platform engine, and
 * tracks DNS flows that several applications share. AddApplicationFlow and
 * AddSelectiveTrafficSteeringFlow both take _transactionLock and open an engine transaction. Each
 * adds one general provider context carrying a flow blob, then one filter per distinct destination
 * for each layer/callout pair, and commits only if every step succeeded. Only after the commit are
 * the new filter keys and context id copied into flowInfo.ApplicationFilterInfo. AddDnsFlow holds
 * a lock on _dnsFlows, skips the work when IsNeededToAddDnsFlow says every DNS info already serves
 * the application, and otherwise creates or joins DnsFlow entries keyed by DNS info id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Vanara.PInvoke;
using Vanara.InteropServices;
using RenbeRel.Services.Logging;
using RenbeRel.Models;
using System.Security.Cryptography;
using System.Net.Cache;
using Vanara.Extensions;
using System.IO.Pipes;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Runtime.InteropServices;
using static Vanara.PInvoke.FwpUClnt;

namespace RenbeRel.Services
{
    public partial class FlowService
    {
        /// <summary>
        /// Add application flow
        /// </summary>
        /// <param name="flowInfo">Application flow info</param>
        /// <returns>Task completed</returns>
        public Task<bool> AddApplicationFlow(ApplicationFlowInfo flowInfo)
        {
            _logService.LogInfo($"Add application flow for  {flowInfo.ApplicationName} , app ID {flowInfo.ApplicationId}");

            // Receives the output id from FwpmProviderContextAdd0 and is not read after that call.
            UInt64 dataCopied = 0;
            // Keys are gathered here rather than in flowInfo, so the caller's
            // ApplicationFilterInfo changes only when the whole transaction commits; every failure
            // path returns without touching it.
            var filterInfo = new ApplicationFilterInfo()
            {
                ProviderContextIds = new List<Guid> { },
                FilterKeys = new List<Guid> { }
            };

            // The engine session behind engineHandle holds only one open transaction at a time, so
            // both flow-adding methods serialize on this same lock before beginning one.
            lock (_transactionLock)
            {
                try
                {
                    // The encapsulation filter's access control is changed before the transaction
                    // begins. It is changed back with false in the finally block, on every exit.
                    UpdateFilterAccessControl(MPA_TRANSPORT_ENCAPS_FILTER_V4, true);
                    // A flags value of 0 opens a read-write transaction. If it fails to open,
                    // nothing has been added and there is nothing to abort, though the finally
                    // block still runs.
                    var result = FwpmTransactionBegin0(engineHandle, 0);
                    if (result != Win32Error.ERROR_SUCCESS)
                    {
                        _logService.LogError($"Start add application flow for app {flowInfo.ApplicationName} failed with error code: {result}");
                        return Task.FromResult(false);
                    }

                    // Create provider context
                    nint flowContextBuffer = CreateAppFlowContext(flowInfo, out var byteCount);
                    // The blob holds a pointer to the buffer from CreateAppFlowContext, not a copy
                    // of it, so that buffer must stay valid until FwpmProviderContextAdd0 has
                    // consumed it.
                    FWP_BYTE_BLOB appFlowContextData = new FWP_BYTE_BLOB
                    {
                        data = flowContextBuffer,
                        size = (uint)byteCount
                    };

                    // One new GUID per call. It is the provider context key, and it is also passed
                    // to every filter created below, which ties each filter to this context.
                    Guid guid = Guid.NewGuid();
                    // providerKey and dataBuffer are pointer fields, so PROVIDER_KEY and the blob
                    // struct are marshaled into CoTaskMem blocks before the struct is handed to
                    // the engine.
                    FWPM_PROVIDER_CONTEXT0 providerContext = new FWPM_PROVIDER_CONTEXT0
                    {
                        providerContextKey = guid,
                        displayData = new()
                        {
                            name = $"MPA provider context {flowInfo.ApplicationId}"
                        },
                        providerKey = InteropExtensions.MarshalToPtr(PROVIDER_KEY, Marshal.AllocCoTaskMem, out _),
                        type = FWPM_PROVIDER_CONTEXT_TYPE.FWPM_GENERAL_CONTEXT,
                        dataBuffer = InteropExtensions.MarshalToPtr(appFlowContextData, Marshal.AllocCoTaskMem, out _),
                    };

                    // Only add filter when there is resolved destination
                    List<DestinationDetails> destinationDetailsList = new List<DestinationDetails>(flowInfo.DestinationDetails);
                    // With no resolved destinations the transaction is aborted before the provider
                    // context is added, so the engine is left unchanged and the caller gets false.
                    if (destinationDetailsList.Count == 0)
                    {
                        _logService.LogError($"No resolved destinations for app {flowInfo.ApplicationId}/{flowInfo.ApplicationName}. Filter will be created when DNS resolves");
                        FwpmTransactionAbort0(engineHandle);
                        return Task.FromResult(false);
                    }

                    _logService.LogInfo($"Add Provider Context for App {flowInfo.ApplicationId}/{flowInfo.ApplicationName}. Num destination: {destinationDetailsList.Count}");
                    foreach( var destinationDetails in destinationDetailsList)
                    {
                        _logService.LogInfo($"Destination {destinationDetails.destination}, port {destinationDetails.ports}, protocol {destinationDetails.protocol} for app {flowInfo.ApplicationName}");
                    }
                    _logService.LogInfo($"VPN address: {_vpnAddress} for app {flowInfo.ApplicationName} ");
                    _logService.LogInfo($"Bind address: {_clientVpnAddress} for app {flowInfo.ApplicationName} ");

                    // The context is added inside the open transaction under SecurityDescriptor,
                    // so a later abort also removes it.
                    result = FwpmProviderContextAdd0(engineHandle, in providerContext, SecurityDescriptor, out dataCopied);
                    if (result != Win32Error.ERROR_SUCCESS)
                    {
                        _logService.LogError($"Add provider context to app  app {flowInfo.ApplicationName}, {flowInfo.ApplicationId} failed with error code: {result}");
                        FwpmTransactionAbort0(engineHandle);
                        return Task.FromResult(false);
                    }

                    // The context GUID is recorded as soon as the engine accepts it.
                    // ProviderContextIds is not cleared on later failures, but it is only copied
                    // out after a commit.
                    filterInfo.ProviderContextIds.Add(guid);
                    _logService.LogInfo($"Added Provider Context for app {flowInfo.ApplicationName}  with guid {guid}");

                    (Guid, Guid)[] layerCalloutPairs =
                        {(FWPM_LAYER_ALE_AUTH_CONNECT_V4, MPA_FLOW_ALE_AUTH_CONNECT_CALLOUT_V4),
                         (FWPM_LAYER_INBOUND_TRANSPORT_V4, MPA_INBOUND_TRANSPORT_CALLOUT_V4)};

                    // Each layer gets its own pass over the destinations. With three destinations
                    // of which two are equal, the loop adds two filters per layer, four in all.
                    foreach ((var layerKey, var calloutKey) in layerCalloutPairs)
                    {
                        // The duplicate tracker is rebuilt per layer, so a destination skipped as
                        // a repeat in one layer still gets a filter in the next. Contains relies
                        // on the equality that DestinationDetails defines.
                        var addIpAddress = new List<DestinationDetails>();
                        foreach (var destination in destinationDetailsList)
                        {
                            if (addIpAddress.Contains(destination))
                            {
                                continue;
                            }

                            addIpAddress.Add(destination);

                            var flowFilter = CreateAppFlowFilter(flowInfo, layerKey, calloutKey, guid, destination);

                            // FwpmFilterAdd0 hands back only the runtime filter id; its result is
                            // cast to Win32Error to match the other checks.
                            result = (Win32Error)FwpmFilterAdd0(engineHandle, ref flowFilter, (nint)SecurityDescriptor, out var filterId);
                            if (result != Win32Error.ERROR_SUCCESS)
                            {
                                _logService.LogError($"Add application flow filter for app {flowInfo.ApplicationName}, app id {flowInfo.ApplicationId} to layer {layerKey} failed with error code: {result}");
                                FwpmTransactionAbort0(engineHandle);
                                // Aborting removes the provider context and all filters added
                                // earlier in this transaction, so the collected keys no longer
                                // refer to anything and are dropped.
                                filterInfo.FilterKeys.Clear();
                                return Task.FromResult(false);
                            }

                            // The filter is read back by its runtime id to obtain its GUID
                            // filterKey, which is what gets stored and later passed to
                            // UpdateFilterAccessControl.
                            FwpmFilterGetById0(engineHandle, filterId, out var filter);
                            _logService.LogInfo($"Add application flow successfully for app {flowInfo.ApplicationName}. Filter Key {filter.Value.Value.filterKey}, filter id {filterId}");
                            filterInfo.FilterKeys.Add(filter.Value.Value.filterKey);
                        }
                    }

                    // The packet encapsulation filter update runs inside the same transaction and
                    // while MPA_TRANSPORT_ENCAPS_FILTER_V4 has access control set to true. A
                    // failure here therefore rolls back the context and the filters as well.
                    result = UpdatePacketEncapFilter(flowInfo, true);
                    if(result != Win32Error.ERROR_SUCCESS)
                    {
                        _logService.LogInfo($"Add application flow for app {flowInfo.ApplicationName} fail due to update packet encap filter fail. Error: {result}");
                        FwpmTransactionAbort0(engineHandle);
                        filterInfo.FilterKeys.Clear();
                        return Task.FromResult(false);
                    }

                    // The commit makes the provider context, all filters and the encapsulation
                    // change visible together. Before this point none of them exist outside the
                    // transaction.
                    result = FwpmTransactionCommit0(engineHandle);
                    if (result != Win32Error.ERROR_SUCCESS)
                    {
                        _logService.LogError($"End add application flow for app {flowInfo.ApplicationName} failed with error code: {result}");
                        // If the abort itself fails, ThrowIfFailed raises an exception that the
                        // catch block below handles: it aborts once more, logs, and returns false.
                        FwpmTransactionAbort0(engineHandle).ThrowIfFailed();
                        filterInfo.FilterKeys.Clear();
                        return Task.FromResult(false);
                    }

                    // Access control on the new filters is changed only after a successful commit,
                    // because the filter keys become real only then.
                    foreach (var filterKey in filterInfo.FilterKeys)
                    {
                        // Each committed filter gets the same call with false that the finally
                        // block makes for the encapsulation filter.
                        UpdateFilterAccessControl(filterKey, false);
                    }


                    // These assignments replace whatever lists flowInfo held before rather than
                    // appending to them, and flowInfo now shares the list instances built in this
                    // call.
                    flowInfo.ApplicationFilterInfo.FilterKeys = filterInfo.FilterKeys;
                    flowInfo.ApplicationFilterInfo.ProviderContextIds = filterInfo.ProviderContextIds;

                    return Task.FromResult(true);
                }
                catch (Exception ex)
                {
                    _logService.LogError($"Add application flow for app {flowInfo.ApplicationName}  error, exception: {ex}");
                    // The abort runs even when the exception came before or after the transaction.
                    FwpmTransactionAbort0(engineHandle);
                    return Task.FromResult(false);
                }
                finally
                {
                    // Runs on every exit from the try block, including the early returns, the
                    // success path and the catch, so the encapsulation filter never stays set to
                    // true.
                    UpdateFilterAccessControl(MPA_TRANSPORT_ENCAPS_FILTER_V4, false);
                }
            }

        }

        /// <summary>
        /// Add DNS flow
        /// </summary>
        /// <param name="dnsInfos">DNS info</param>
        /// <param name="flowInfo">Application flow info</param>
        /// <returns>Task completed</returns>
        public Task<bool> AddDnsFlow(List<DnsInfo> dnsInfos, ApplicationFlowInfo flowInfo)
        {
            // The dictionary itself is the lock object for all reads and writes of _dnsFlows here.
            // It is separate from _transactionLock, so DNS bookkeeping does not wait on engine
            // transactions.
            lock (_dnsFlows)
            {
                _logService.LogInfo($"Start add DNS flow of app {flowInfo.ApplicationName}!!!");
                try
                {
                    // Returning early with true means the application already belongs to a flow
                    // for every DNS info, so the loop below would change nothing.
                    bool isNeeded = IsNeededToAddDnsFlow(dnsInfos, flowInfo);
                    if (isNeeded == false)
                    {
                        _logService.LogInfo($"Filters of all the DNS info exist for app {flowInfo.ApplicationName} !!!");
                        return Task.FromResult(true);
                    }

                    List<DestinationDetails> destinationDetailsList = new List<DestinationDetails>(flowInfo.DestinationDetails);
                    foreach ( var destinationDetails in destinationDetailsList)
                    {
                        // FindDnsInfoForHost matches a destination host to one of the given DNS
                        // infos. A null Item2 means no match, and that destination is skipped.
                        var result = FindDnsInfoForHost(destinationDetails.destination, dnsInfos);
                        var dnsInfo = result.Item2;
                        if (dnsInfo != null)
                        {
                            // Need to add new DNS flow
                            if (_dnsFlows.ContainsKey(dnsInfo.id) == false)
                            {
                                DnsFlow dnsFlow = new DnsFlow();
                                // The new DnsFlow enters _dnsFlows only if
                                // ImplementationAddDnsFlow succeeds. A failed attempt leaves no
                                // entry, so a later call for the same DNS info tries to create it
                                // again.
                                bool added = ImplementationAddDnsFlow(flowInfo, dnsInfo, dnsFlow);
                                if (added)
                                {
                                    dnsFlow.ApplicationIds.Add(flowInfo.ApplicationId);
                                    _dnsFlows.Add(dnsInfo.id, dnsFlow);
                                    // DnsInfoInUse is overwritten for every matched destination,
                                    // so when several destinations match different DNS infos, the
                                    // last one processed wins.
                                    flowInfo.DnsInfoInUse= dnsInfo;
                                    _logService.LogInfo($"Add app {flowInfo.ApplicationName} - {flowInfo.ApplicationId} into dns flow {dnsInfo.id} just created");
                                }
                                else
                                {
                                    _logService.LogError($"Failed to add dns flow for app {flowInfo.ApplicationName}");
                                }
                            }
                            else
                            {
                                // ContainsKey has just returned true under the same lock, so this
                                // lookup finds the existing flow. An app already listed in it is
                                // left as it is.
                                if (_dnsFlows.TryGetValue(dnsInfo.id, out DnsFlow filter))
                                {
                                    if (false == filter.ApplicationIds.Contains(flowInfo.ApplicationId))
                                    {
                                        _logService.LogInfo($"DNS flow {dnsInfo.id} exist for the app {flowInfo.ApplicationName}, only need to add app id {flowInfo.ApplicationId} into dns flow");
                                        // When joining an existing flow, the DNS info id is also
                                        // recorded in the application's own DnsInfoIds, alongside
                                        // the app id added to the shared flow.
                                        flowInfo.ApplicationFilterInfo.DnsInfoIds.Add(dnsInfo.id);
                                        filter.ApplicationIds.Add(flowInfo.ApplicationId);
                                        flowInfo.DnsInfoInUse = dnsInfo;
                                    }
                                }
                            }
                        }
                    }
                    _logService.LogInfo($"Add DNS flow done for app {flowInfo.ApplicationName} !!!");
                    // True is returned even if some DNS flows failed to be created; those failures
                    // are only logged above.
                    return Task.FromResult(true);
                }
                catch (Exception e)
                {
                    // An exception returns false, but any flows already added to _dnsFlows in this
                    // call stay in place.
                    _logService.LogError(e.ToString());
                    return Task.FromResult(false);
                }
            }
        }

        /// <summary>
        /// Add Selelctive Traffic Steering flow
        /// </summary>
        /// <param name="flowInfo">Application flow info</param>
        /// <param name="exemptedNetwork">excluded network</param>
        /// <returns>Task completed</returns>
        public Task<bool> AddSelectiveTrafficSteeringFlow(ApplicationFlowInfo flowInfo, List<string> exemptedNetwork)
        {
            // dataCopied receives the provider context id from FwpmProviderContextAdd0 and is not
            // read afterwards.
            UInt64 dataCopied = 0;

            // exemptedNetwork is dereferenced here, before the try block, so a null list throws to
            // the caller instead of returning false.
            _logService.LogInfo($"Add TS flow {exemptedNetwork.Count} exempted");

            Models.ApplicationFilterInfo filterInfo = new Models.ApplicationFilterInfo()
            {
                ProviderContextIds = new List<Guid> { },
                FilterKeys = new List<Guid> { }
            };

            // Same lock as AddApplicationFlow, since both open transactions on the shared
            // engineHandle.
            lock (_transactionLock)
            {
                try
                {
                    var result = FwpmTransactionBegin0(engineHandle, 0);
                    if (result != Win32Error.ERROR_SUCCESS)
                    {
                        _logService.LogError($"Start add ts flow failed with error code: {result}");
                        return Task.FromResult(false);
                    }

                    // Create provider context
                    nint flowContextBuffer = CreateTsFlowContext(flowInfo, exemptedNetwork, out var byteCount);
                    FWP_BYTE_BLOB appFlowContextData = new FWP_BYTE_BLOB
                    {
                        data = flowContextBuffer,
                        size = (uint)byteCount
                    };

                    Guid guid = Guid.NewGuid();
                    // Every traffic-steering context uses the same display name, while the key is
                    // a fresh GUID per call.
                    FWPM_PROVIDER_CONTEXT0 providerContext = new FWPM_PROVIDER_CONTEXT0()
                    {
                        providerContextKey = guid,
                        displayData = new()
                        {
                            name = "TS provider context"
                        },
                        providerKey = InteropExtensions.MarshalToPtr(PROVIDER_KEY, Marshal.AllocCoTaskMem, out _),
                        type = FWPM_PROVIDER_CONTEXT_TYPE.FWPM_GENERAL_CONTEXT,
                        dataBuffer = InteropExtensions.MarshalToPtr(appFlowContextData, Marshal.AllocCoTaskMem, out _),
                    };

                    // No empty-list check here, unlike AddApplicationFlow. With no destinations
                    // the provider context is still added and committed, but no filters are
                    // created.
                    List<DestinationDetails> destinationDetailsList = new List<DestinationDetails>(flowInfo.DestinationDetails);

                    _logService.LogInfo($"Add TS Provider Context. Num destination: {destinationDetailsList.Count}");
                    foreach (var destinationDetails in destinationDetailsList)
                    {
                        _logService.LogInfo($"Destination {destinationDetails.destination}, port {destinationDetails.ports}, protocol {destinationDetails.protocol}");
                    }

                    _logService.LogInfo($"VPN address: {_vpnAddress}");
                    _logService.LogInfo($"Bind address: {_clientVpnAddress}");

                    result = FwpmProviderContextAdd0(engineHandle, in providerContext, SecurityDescriptor, out dataCopied);
                    if (result != Win32Error.ERROR_SUCCESS)
                    {
                        _logService.LogError($"Add TS provider context failed with error code: {result}");
                        FwpmTransactionAbort0(engineHandle);
                        return Task.FromResult(false);
                    }

                    filterInfo.ProviderContextIds.Add(guid);
                    _logService.LogInfo($"Added TS Provider Context with guid {guid}");

                    (Guid, Guid)[] layerCalloutPairs =
                        {(FWPM_LAYER_ALE_AUTH_CONNECT_V4, TS_FLOW_ALE_AUTH_CONNECT_CALLOUT_V4),
                         (FWPM_LAYER_ALE_FLOW_ESTABLISHED_V4, TS_FLOW_ALE_FLOW_ESTABLISHED_CALLOUT_V4),
                         (FWPM_LAYER_INBOUND_TRANSPORT_V4, MPA_INBOUND_TRANSPORT_CALLOUT_V4),
                         (FWPM_LAYER_INBOUND_TRANSPORT_V4_DISCARD, MPA_INBOUND_TRANSPORT_CALLOUT_V4_DISCARD),
                         (FWPM_LAYER_OUTBOUND_TRANSPORT_V4, MPA_TRANSPORT_ENCAPS_CALLOUT_V4)};

                    // Five layer/callout pairs; the inbound transport and discard layers and the
                    // outbound transport layer reuse the MPA callouts. Two distinct destinations
                    // give ten filters.
                    foreach ((var layerKey, var calloutKey) in layerCalloutPairs)
                    {
                        var addIpAddress = new List<DestinationDetails>();
                        foreach (var destinationDetails in destinationDetailsList)
                        {
                            if (addIpAddress.Contains(destinationDetails))
                            {
                                continue;
                            }
                            addIpAddress.Add(destinationDetails);

                            var flowFilter = CreateTsFlowFilter(flowInfo, layerKey, calloutKey, guid, destinationDetails);

                            result = (Win32Error)FwpmFilterAdd0(engineHandle, ref flowFilter, (nint)SecurityDescriptor, out var filterId);
                            if (result != Win32Error.ERROR_SUCCESS)
                            {
                                _logService.LogError($"Add TS flow filter to layer {layerKey} failed with error code: {result}");
                                FwpmTransactionAbort0(engineHandle);
                                filterInfo.FilterKeys.Clear();
                                return Task.FromResult(false);
                            }
                            FwpmFilterGetById0(engineHandle, filterId, out var filter);
                            _logService.LogInfo($"Add TS flow successfully. Filter Key {filter.Value.Value.filterKey}, filter id {filterId}");
                            filterInfo.FilterKeys.Add(filter.Value.Value.filterKey);
                        }
                    }

                    // Unlike AddApplicationFlow, this path makes no packet encapsulation update
                    // and no access-control change around the transaction, so it has no finally
                    // block.
                    result = FwpmTransactionCommit0(engineHandle);
                    if (result != Win32Error.ERROR_SUCCESS)
                    {
                        _logService.LogError($"End add TS flow failed with error code: {result}");
                        // A failed abort throws into the catch block, which aborts again and
                        // returns false.
                        FwpmTransactionAbort0(engineHandle).ThrowIfFailed();
                        filterInfo.FilterKeys.Clear();
                        return Task.FromResult(false);
                    }

                    foreach (var filterKey in filterInfo.FilterKeys)
                    {
                        UpdateFilterAccessControl(filterKey, false);
                    }

                    // flowInfo receives the traffic-steering keys, replacing any lists it held
                    // before.
                    flowInfo.ApplicationFilterInfo.FilterKeys = filterInfo.FilterKeys;
                    flowInfo.ApplicationFilterInfo.ProviderContextIds = filterInfo.ProviderContextIds;

                    return Task.FromResult(true);

                }
                catch (Exception ex)
                {
                    _logService.LogError($"Add TS flow error, exception: {ex}");
                    // The abort is called even when the exception came before the transaction
                    // began.
                    FwpmTransactionAbort0(engineHandle);
                    return Task.FromResult(false);
                }
            }
        }

        /// <summary>
        /// Determine whether the DNS filter is needed to be added
        /// </summary>
        /// <param name="dnsInfos">DNS infos</param>
        /// <param name="flowInfo">Application flow info</param>
        /// <returns>Need to add DNS flow or not</returns>
        private bool IsNeededToAddDnsFlow(List<DnsInfo> dnsInfos, ApplicationFlowInfo flowInfo)
        {
            // The caller holds the _dnsFlows lock. If the counts differ, the result is true
            // without any lookups: with three flows and two DNS infos that both list the app, it
            // still returns true.
            if (_dnsFlows.Count == dnsInfos.Count)
            {
                foreach (var dnsInfo in dnsInfos)
                {
                    // One DNS info without a flow, or whose flow does not list this application,
                    // is enough to need the DNS flow. For example, with two infos and two flows
                    // where only the first lists the app, the result is true.
                    if (!_dnsFlows.TryGetValue(dnsInfo.id, out DnsFlow filter) || !filter.ApplicationIds.Contains(flowInfo.ApplicationId))
                    {
                        return true;
                    }
                }
                // False only when the counts match and every DNS info has a flow that already
                // lists this application.
                return false;
            }
            return true;
        }


    }
}
