using RenbeRel.Models;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Vanara.PInvoke;
using static Vanara.PInvoke.FwpUClnt;

namespace RenbeRel.Services
{
    /// <summary>
    /// Handles flow related calls to wfp driver engine
    /// </summary>
    public partial class FlowService
    {
        /// <summary>
        /// Creates an access control list (ACL) to be applied on flows added by Sytevik Security Client (MSC) Service. 
        /// Default Access Control List will grant all security permissions to Local System.
        /// MSC service (running under SYSTEM id) will create an access control list to prevent all users 
        /// from being able to delete any flows created by MSC.
        /// </summary>
        private void CreateAcl()
        {
            _logService.LogInfo("Set default Security Descriptor is null, so default owner, group is Local System and Administrator");
            // A null descriptor makes FwpmFilterAdd0 apply the engine's default security to each
            // filter. The DACLs built below are applied afterwards, one filter at a time, by
            // UpdateFilterAccessControl.
            SecurityDescriptor = PSECURITY_DESCRIPTOR.NULL;
            try
            {
                _logService.LogInfo("Start create ACL");
                // 2000 bytes is larger than any well-known SID. CreateWellKnownSid writes the real
                // length back into size.
                uint size = 2000;
                var userToDenyAccessSID = Marshal.AllocHGlobal((int)size);
                var isSuccess = CreateWellKnownSid(WellKnownSidType.WorldSid, IntPtr.Zero, userToDenyAccessSID, ref size);

                var size_trustee = Marshal.SizeOf(typeof(TRUSTEE));
                var deny_access_ptr = Marshal.AllocHGlobal(size_trustee);
                // Only the field values are kept from this struct, so the unmanaged block can be
                // freed right after reading it.
                var deny_access = (TRUSTEE)Marshal.PtrToStructure(deny_access_ptr, typeof(TRUSTEE));
                deny_access.MultipleTrusteeOperation = (uint)MULTIPLE_TRUSTEE_OPERATION.NO_MULTIPLE_TRUSTEE;
                deny_access.TrusteeForm = (uint)TRUSTEE_FORM.TRUSTEE_IS_SID;
                deny_access.TrusteeType = (uint)TRUSTEE_TYPE.TRUSTEE_IS_WELL_KNOWN_GROUP;
                // ptstrName points at the SID buffer, which must stay allocated until
                // SetEntriesInAcl has copied it into the new ACL.
                deny_access.ptstrName = userToDenyAccessSID;
                Marshal.FreeHGlobal(deny_access_ptr);

                var size_explicit_access = Marshal.SizeOf(typeof(EXPLICIT_ACCESS));
                var explicit_access_ptr = Marshal.AllocHGlobal(size_explicit_access);
                var deny_explicit_access = (EXPLICIT_ACCESS)Marshal.PtrToStructure(explicit_access_ptr, typeof(EXPLICIT_ACCESS));
                Marshal.FreeHGlobal(explicit_access_ptr);
                // Everyone is denied delete and any change of owner or DACL, so a non-SYSTEM user
                // cannot remove the filter or loosen its protection.
                deny_explicit_access.grfAccessPermissions = (uint)AceRights.WRITE_OWNER | (uint)AceRights.DELETE | (uint)AceRights.WRITE_DAC;
                deny_explicit_access.grfAccessMode = (uint)ACCESS_MODE.DENY_ACCESS;
                deny_explicit_access.grfInheritance = (uint)ACE_FLAGS.NO_INHERITANCE;
                deny_explicit_access.Trustee = deny_access;

                IntPtr newDenyAcl = IntPtr.Zero;
                var createAclResult = (Win32Error)(uint)SetEntriesInAcl(1, ref deny_explicit_access, IntPtr.Zero, out newDenyAcl);
                Marshal.FreeHGlobal(userToDenyAccessSID);

                // Both DACL fields are set only when both ACLs succeed. UpdateFilterAccessControl
                // treats either field being zero as "do not touch filter security".
                if (createAclResult != Win32Error.NO_ERROR)
                {
                    denyAllUsersDacl = IntPtr.Zero;
                    allowCurrentUserDacl = IntPtr.Zero;
                    _logService.LogInfo($"Create ACL deny everyone access fails with error: {createAclResult}");
                    return;
                }

                _logService.LogInfo($"Create ACL deny access successfully");

                size = 2000;
                var userToAllowAccessSID = Marshal.AllocHGlobal((int)size);
                isSuccess = CreateWellKnownSid(WellKnownSidType.BuiltinAdministratorsSid, IntPtr.Zero, userToAllowAccessSID, ref size);

                var allow_access_ptr = Marshal.AllocHGlobal(size_trustee);
                var allow_access = (TRUSTEE)Marshal.PtrToStructure(allow_access_ptr, typeof(TRUSTEE));
                allow_access.MultipleTrusteeOperation = (uint)MULTIPLE_TRUSTEE_OPERATION.NO_MULTIPLE_TRUSTEE;
                allow_access.TrusteeForm = (uint)TRUSTEE_FORM.TRUSTEE_IS_SID;
                allow_access.TrusteeType = (uint)TRUSTEE_TYPE.TRUSTEE_IS_WELL_KNOWN_GROUP;
                allow_access.ptstrName = userToAllowAccessSID;
                Marshal.FreeHGlobal(allow_access_ptr);

                var explicit_allow_access_ptr = Marshal.AllocHGlobal(size_explicit_access);
                var allow_explicit_access = (EXPLICIT_ACCESS)Marshal.PtrToStructure(explicit_allow_access_ptr, typeof(EXPLICIT_ACCESS));
                Marshal.FreeHGlobal(explicit_allow_access_ptr);
                // The allow list grants only DELETE to the Administrators group. It is applied
                // just long enough to replace a locked filter.
                allow_explicit_access.grfAccessPermissions = (uint)AceRights.DELETE;
                allow_explicit_access.grfAccessMode = (uint)ACCESS_MODE.GRANT_ACCESS;
                allow_explicit_access.grfInheritance = (uint)ACE_FLAGS.NO_INHERITANCE;
                allow_explicit_access.Trustee = allow_access;

                IntPtr newAllowAcl = IntPtr.Zero;
                createAclResult = (Win32Error)(uint)SetEntriesInAcl(1, ref allow_explicit_access, IntPtr.Zero, out newAllowAcl);
                Marshal.FreeHGlobal(userToAllowAccessSID);

                if (createAclResult != Win32Error.NO_ERROR)
                {
                    denyAllUsersDacl = IntPtr.Zero;
                    allowCurrentUserDacl = IntPtr.Zero;
                    _logService.LogInfo($"Create ACL allow current user access fails with error: {createAclResult}");
                    return;
                }

                denyAllUsersDacl = newDenyAcl;
                allowCurrentUserDacl = newAllowAcl;

                _logService.LogInfo($"Create ACL allow current user access successfully"); ;
            }
            catch (Exception e)
            {
                denyAllUsersDacl = IntPtr.Zero;
                allowCurrentUserDacl = IntPtr.Zero;
                _logService.LogInfo($"Create ACL throw exception: {e}");
            }
        }

        /// <summary>
        /// Update packet encap filter condition with new cloudproxy ip
        /// Step 1 - Add temporary encap filter
        /// Step 2 - Delete old packet encap filter
        /// Step 3 - Add new encap filter with new condition ie. flow info
        /// Step 4 - Delete temporary encap filter
        /// </summary>
        /// <param name="flowInfo">Latest app flow info</param>
        /// <param name="addApplication">If true, the proxy update is due to adding application</param>
        /// <returns>Win32Error of add filter operation</returns>
        private Win32Error UpdatePacketEncapFilter(ApplicationFlowInfo flowInfo, bool addApplication)
        {
            // The temporary filter keeps encapsulation in place while the keyed filter is deleted
            // and re-added. It is non-persistent, so a restart does not leave it behind.
            FWPM_FILTER0 encapTempFilter = CreatePacketEncapFilter(setFilterKey: false);
            var error = (Win32Error)FwpmFilterAdd0(engineHandle, ref encapTempFilter, (IntPtr)SecurityDescriptor, out ulong tempFilterId);

            if (error != Win32Error.ERROR_SUCCESS)
            {
                _logService.LogError($"Add temp packet encap filter fail for app {flowInfo.ApplicationName}. {error}");
                return error;
            }

            // Delete old filter
            error = FwpmFilterDeleteByKey0(engineHandle, MPA_TRANSPORT_ENCAPS_FILTER_V4);
            // FILTER_NOT_FOUND on removal with no conditions left means there is nothing to
            // rebuild. Only the temporary filter is dropped, and success is returned.
            if (error.ToHRESULT()== HRESULT.FWP_E_FILTER_NOT_FOUND && addApplication == false && _encapsConditionState.Count == 0)
            {
                // We only delete the packet encaps filter with condition in 2 cases:
                // 1. Add application: Must clear the default filter (no condition & PERMIT)
                // 2. Delete application: Must find out the remaining filter from conditions so far. 
                // When removing an application while no condition is left, there is no filter to delete,
                // so only the temporary filter is removed.
                _logService.LogInfo($"Can not delete Packet Encap Filter for app {flowInfo.ApplicationName}");
                FwpmFilterDeleteById0(engineHandle, tempFilterId);
                return Win32Error.ERROR_SUCCESS;
            }

            // Update state after delete filter. The state before is kept, so that a failure below,
            // which the caller's transaction abort undoes in the engine, is undone here too.
            var previousConditionState = new List<(string, DestinationDetails)>(_encapsConditionState);
            if (addApplication)
            {
                var send_edns_condition = new List<DestinationDetails>(flowInfo.DestinationDetails);
                // Any earlier entries for the app are removed before its current destinations are
                // added, so repeated adds do not duplicate conditions.
                _encapsConditionState.RemoveAll(x => x.Item1.Equals(flowInfo.ApplicationId));
                foreach (var dest in send_edns_condition)
                {
                    _encapsConditionState.Add((flowInfo.ApplicationId, dest));
                }
            }
            else
            {
                _encapsConditionState.RemoveAll(x => x.Item1.Equals(flowInfo.ApplicationId));
            }

            // When no conditions remain, no encap filter is re-added. That leaves only the
            // temporary filter, which is deleted next.
            if (_encapsConditionState.Count > 0)
            {
                FWPM_FILTER0 encapFilter = CreatePacketEncapFilter(setFilterKey: true);
                error = (Win32Error)FwpmFilterAdd0(engineHandle, ref encapFilter, (IntPtr)SecurityDescriptor, out _);

                if (error != Win32Error.ERROR_SUCCESS)
                {
                    _logService.LogError($"Add packet encap filter fail {error} for app {flowInfo.ApplicationName}.");
                    // Returning here leaves the temporary filter in place, since tempFilterId is
                    // not deleted; the caller's abort takes it out with the rest.
                    _encapsConditionState = previousConditionState;
                    return error;
                }
            }

            // Delete temp encap filter
            error = FwpmFilterDeleteById0(engineHandle, tempFilterId);

            if (error != Win32Error.ERROR_SUCCESS)
            {
                _logService.LogError($"Delete temp encap filter fail {error} for app {flowInfo.ApplicationName}");
                _encapsConditionState = previousConditionState;
                return error;
            }

            return Win32Error.ERROR_SUCCESS;
        }

        /// <summary>
        /// Update packet de-encap filter.
        /// Algorithm:
        /// 1. Grant access to the filter
        /// 2. Start a transaction
        /// 3. Delete older PacketDeEncapFilter 
        /// 4. Add new PacketDeEncapFilter to engine. Fail => Abort and return
        /// 5. Commit
        /// 6. Deny access to the filter
        /// </summary>
        private void UpdatePacketDeEncapFilter()
        {
            // The lock serialises the engine transactions of this service; two transactions on one
            // engineHandle cannot be open at once.
            lock (_transactionLock)
            {
                // The filter has to be unlocked before the delete below can succeed against the
                // deny-all DACL.
                UpdateFilterAccessControl(MPA_PACKET_DEENCAPS_FILTER_V4, true);

                var error = FwpmTransactionBegin0(engineHandle, 0);

                if (error != Win32Error.ERROR_SUCCESS)
                {
                    _logService.LogError($"Start update packet de-encap filter failed with error code: {error}");
                    // This early return, like the abort returns below, leaves the filter with the
                    // allow DACL, because the deny DACL is only re-applied after a successful
                    // commit.
                    return;
                }
                error = FwpmFilterDeleteByKey0(engineHandle, MPA_PACKET_DEENCAPS_FILTER_V4);
                // A missing filter is not an error here; the add below creates it fresh.
                if (error.ToHRESULT() == HRESULT.FWP_E_FILTER_NOT_FOUND)
                {
                    _logService.LogInfo("Can not delete Packet Encap Filter. Create new one.");
                }

                var deencapFilter = CreatePacketDeEncapFilter();
                error = (Win32Error)FwpmFilterAdd0(engineHandle, ref deencapFilter, (IntPtr)SecurityDescriptor, out _);

                if (error != Win32Error.ERROR_SUCCESS)
                {
                    _logService.LogError($"Add packet de-encap filter fail. {error}");
                    FwpmTransactionAbort0(engineHandle);
                    
                    return;
                }

                error = FwpmTransactionCommit0(engineHandle);

                if (error != Win32Error.ERROR_SUCCESS)
                {
                    _logService.LogError($"Update packet de-encap filter failed with error code: {error}");
                    FwpmTransactionAbort0(engineHandle);
                    return;
                }
                // The deny-all DACL is applied to the newly added filter, which is found by the
                // same key.
                UpdateFilterAccessControl(MPA_PACKET_DEENCAPS_FILTER_V4, false);
                _logService.LogInfo("Update packet de-encap filter successful");
            }
        }

        /// <summary>
        /// Updates the access control list of a filter.
        /// If true, applies the list that grants delete right to administrators.
        /// If false, applies the list that denies all users.
        /// </summary>
        /// <param name="filterKey">Key of the filter to update</param>
        /// <param name="isAllowAccess">Whether to allow or deny access</param>
        private void UpdateFilterAccessControl(Guid filterKey, bool isAllowAccess)
        {
            // If CreateAcl failed, both DACLs are zero and filter security stays at the engine
            // default.
            if(allowCurrentUserDacl == IntPtr.Zero || denyAllUsersDacl == IntPtr.Zero)
            {
                _logService.LogInfo($"Can not update filter access control for filter {filterKey}.");
                return;
            }
            // Only the DACL is replaced; owner, group and SACL are passed as null and left
            // unchanged.
            var error = FwpmFilterSetSecurityInfoByKey0(engineHandle, filterKey, SECURITY_INFORMATION.DACL_SECURITY_INFORMATION,
                PSID.NULL, PSID.NULL, isAllowAccess ? allowCurrentUserDacl : denyAllUsersDacl, PACL.NULL);

            if (error != 0)
            {
                _logService.LogInfo($"Set security info for filter {filterKey} fails. Error: {error}");
            }
        }

        /// <summary>
        /// Creates FlowContext for app flow request
        /// </summary>
        private unsafe nint CreateAppFlowContext(ApplicationFlowInfo flowInfo, out int totalSize)
        {
            var flowContext = new FlowContext();
            flowContext.sytevikAppId = new Guid(flowInfo.ApplicationId);
            flowContext.tenantId = _tenantId;
            // Ip address in vpn module is in LSB byte order. Driver use MSB bytes order like c/c++ program
            // So must convert to LSB
            flowContext.vpnAddress = UlongByteSwap(_vpnAddress);
            flowContext.vpnMtu = GetTunnelMtu();
            // Session end is sent to the driver as whole seconds since the Unix epoch, with the
            // fraction dropped by the cast.
            flowContext.initialSessionEnd = (ulong)(flowInfo.ApplicationSession.ExpireTime - DateTime.UnixEpoch).TotalSeconds;
            flowContext.bindAddress = UlongByteSwap(_clientVpnAddress);
            flowContext.dnsConfig.domains = new FlowService.Domain[MAX_DNS_DOMAINS];
            flowContext.dnsConfig.servers = new uint[MAX_DNS_SERVER];
            flowContext.IsApplicable = flowInfo.IsApplicable;
            flowContext.type = FLOW_CONTEXT_TYPE.MPA_FLOW;
            // The service's own process id travels with each flow context so the driver can tell
            // the service's traffic apart.
            flowContext.mscProcessId = (uint)Environment.ProcessId;
            List<EndPoint> endpointList = CreateEndPointList(new List<DestinationDetails>(flowInfo.DestinationDetails));
            // This count must match the endpoints that CreateEndPointList returns, which skips
            // destinations it cannot parse, because ConvertFlowContextToIntPtr indexes that list
            // up to this value.
            flowContext.numDestinations = (ushort)endpointList.Count;
            return ConvertFlowContextToIntPtr(flowContext, endpointList, out totalSize);
        }

        /// <summary>
        /// Creates FlowContext for dns flow request
        /// </summary>
        private unsafe nint CreateDnsFlowContext(ApplicationFlowInfo flowInfo, DnsInfo dnsInfo, out int totalSize)
        {
            _logService.LogInfo($"Start create DNS flow context for app {flowInfo.ApplicationName}!!!");
            var domains = new Domain[MAX_DNS_DOMAINS];
            var servers = new uint[MAX_DNS_SERVER];
            var proxyServers = new uint[MAX_DNS_SERVER];

            var dnsDomains = dnsInfo.domains;
            var dnsServers = dnsInfo.servers;
            var localDnsServers = dnsInfo.localDnsServers;

            var strDomains = dnsDomains != null ? String.Join(";", dnsDomains) : "";
            var strLocalDns = localDnsServers != null ? String.Join(";", localDnsServers) : "";
            var strDns = dnsServers != null ? String.Join(";", dnsServers) : "";
            _logService.LogInfo($"Local dns severs: {strLocalDns} for app {flowInfo.ApplicationName} ");
            _logService.LogInfo($"Dns servers: {strDns} for app {flowInfo.ApplicationName} ");
            _logService.LogInfo($"Domains: {strDomains} for app {flowInfo.ApplicationName} ");

            // At most MAX_DNS_DOMAINS entries fit in domains. Each domain is copied as ASCII into
            // a fixed 100-byte field, so a longer name throws from Array.Copy. Unused bytes stay
            // zero, and so does every entry when there is no domain list.
            for (int i = 0; i < (dnsDomains?.Count ?? 0); ++i)
            {
                var domain = new byte[MAX_DNS_DOMAIN_LENGTH];
                var byteDomain = System.Text.Encoding.ASCII.GetBytes(dnsDomains[i]);
                Array.Copy(byteDomain, domain, byteDomain.Length);

                domains[i] = new Domain
                {
                    domain = domain,
                };
            }
            // servers and proxyServers each hold 4 entries. localDnsServers is indexed in step
            // with dnsServers, so it needs at least as many entries as dnsServers. No server list
            // leaves both zeroed.
            for (int i = 0; i < (dnsServers?.Count ?? 0); ++i)
            {
                // GetAddressBytes gives network order; BitConverter reads it in host order, and
                // UlongByteSwap then reorders it to match how the driver reads addresses.
                servers[i] = UlongByteSwap(BitConverter.ToUInt32(IPAddress.Parse(dnsServers[i]).GetAddressBytes()));
                proxyServers[i] = UlongByteSwap(BitConverter.ToUInt32(IPAddress.Parse(localDnsServers[i]).GetAddressBytes()));
            }

            var flowContext = new FlowContext();
            flowContext.sytevikAppId = new Guid(dnsInfo.id);
            flowContext.IsApplicable = true;
            // Ip address in vpn module is in LSB byte order. Driver use MSB bytes order like c/c++ program
            // So must convert to LSB
            flowContext.vpnMtu = GetTunnelMtu();
            flowContext.tenantId = _tenantId;
            flowContext.vpnAddress = UlongByteSwap(_vpnAddress);
            flowContext.initialSessionEnd = 0;
            // The DNS flow's destinations are the local DNS servers. This count has to match the
            // list built from localDnsServers below.
            flowContext.numDestinations = (ushort)localDnsServers.Count;
            flowContext.bindAddress = UlongByteSwap(_clientVpnAddress);
            flowContext.dnsConfig.domains = domains;
            flowContext.dnsConfig.servers = servers;
            flowContext.dnsConfig.localServerAddress = proxyServers;
            flowContext.type = FLOW_CONTEXT_TYPE.DNS_FLOW;
            flowContext.mscProcessId = (uint)Environment.ProcessId;
            List <EndPoint> endpointList = CreateEndPointListForDnsContext(localDnsServers);
            var ret = ConvertFlowContextToIntPtr(flowContext, endpointList, out totalSize);
            _logService.LogInfo("Create DNS flow context done!!!");
            return ret;
        }

        /// <summary>
        /// Creates FlowContext for TS flow request
        /// </summary>
        /// <param name="flowInfo">Flow configuration information</param>
        /// <param name="exemptedNetwork">List of network cidr to be exempted from the flow</param>
        /// <param name="totalSize">Total size of allocated memory</param>
        /// <returns>Pointer to the marshalled flow context</returns>
        private unsafe nint CreateTsFlowContext(ApplicationFlowInfo flowInfo, List<string> exemptedNetwork, out int totalSize)
        {
            var flowContext = new FlowContext();
            flowContext.sytevikAppId = new Guid(flowInfo.ApplicationId);
            flowContext.tenantId = _tenantId;
            // Ip address in vpn module is in LSB byte order. Driver use MSB bytes order like c/c++ program
            // So must convert to LSB
            flowContext.vpnAddress = UlongByteSwap(_vpnAddress);
            flowContext.vpnMtu = GetTunnelMtu();
            flowContext.initialSessionEnd = (ulong)(flowInfo.ApplicationSession.ExpireTime - DateTime.UnixEpoch).TotalSeconds;
            flowContext.bindAddress = UlongByteSwap(_clientVpnAddress);
            flowContext.dnsConfig.domains = new FlowService.Domain[MAX_DNS_DOMAINS];
            flowContext.dnsConfig.servers = new uint[MAX_DNS_SERVER];
            flowContext.IsApplicable = flowInfo.IsApplicable;
            flowContext.type = FLOW_CONTEXT_TYPE.TS_FLOW;
            flowContext.mscProcessId = (uint)Environment.ProcessId;
            List<EndPoint> endpointList = CreateEndPointListForTsContext(new List<DestinationDetails>(flowInfo.DestinationDetails), exemptedNetwork);
            // Here numDestinations comes from the built endpoint list rather than from
            // DestinationDetails. The exempted networks can change how many endpoints there are,
            // and ConvertFlowContextToIntPtr writes exactly this many.
            flowContext.numDestinations = (ushort)endpointList.Count;
            return ConvertFlowContextToIntPtr(flowContext, endpointList, out totalSize);
        }

        /// <summary>
        /// Marshal the flow content, destinations to a continuous array of bytes
        /// </summary>
        /// <param name="flowContext">Flow context to marshal</param>
        /// <param name="endPoints">List of end points to marshal</param>
        /// <param name="totalSize">Total size of allocated memory for the flow context and destinations</param>
        /// <returns>Pointer to the allocated memory</returns>
        private static nint ConvertFlowContextToIntPtr(FlowContext flowContext, List<EndPoint> endPoints, out int totalSize)
        {
            int flowContextSize = Marshal.SizeOf<FlowContext>();
            // Size the buffer from numDestinations, not from the endpoint list. The loop below
            // indexes endPoints up to numDestinations, so every caller must set numDestinations no
            // larger than endPoints.Count. For example, a 3-destination flow gets
            // Marshal.SizeOf<FlowContext>() + 3 * Marshal.SizeOf<EndPoint>() bytes.
            int destinationSize = Marshal.SizeOf<EndPoint>() * flowContext.numDestinations;
            totalSize = flowContextSize + destinationSize;
            // The caller owns this CoTaskMem block and must release it with Marshal.FreeCoTaskMem
            // once the driver request is done.
            var managedBuffer = Marshal.AllocCoTaskMem(totalSize);

            // fDeleteOld is false because the block was just allocated and holds no earlier
            // structure to release.
            Marshal.StructureToPtr(flowContext, managedBuffer, false);
            // Destinations are packed right after the FlowContext with no padding between them.
            // The driver reads numDestinations EndPoint records starting at this offset.
            IntPtr startOfDestination = IntPtr.Add(managedBuffer, flowContextSize);
            for (int i = 0; i < flowContext.numDestinations; i++)
            {
                IntPtr destinationPtr = IntPtr.Add(startOfDestination, i * Marshal.SizeOf<EndPoint>());
                Marshal.StructureToPtr(endPoints[i], destinationPtr, false);
            }

            return managedBuffer;
        }
    }
}
