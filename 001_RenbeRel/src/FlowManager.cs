using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenbeRel.Models;
using RenbeRel.Services;
using RenbeRel.Services.Dns;
using RenbeRel.Services.Logging;

namespace RenbeRel
{
    /// <summary>
    /// Owns the one FlowData: the flows of the policy's network applications, of the selective
    /// traffic steering app and their DNS flows. It sets them up in FlowService and DnsService on
    /// the UI's app commands and the policy, passes the VPN parameters, runs the driver channel and
    /// publishes every change, with the replies to the UI's app commands.
    /// </summary>
    public sealed class FlowManager : ControllerBase<FlowManager>
    {
        /// <summary>
        /// The synthetic app that ProvisioningManager adds for selective traffic steering.
        /// </summary>
        private const string STS_APP_ID = "B3F34B03-75D6-4ABB-8677-B15FE38DBB75";

        private readonly ILogService _logService = LogService.GetInstance;
        private FlowService _flowService;
        private FlowData _flowData = new FlowData();
        private Configuration _configurationState = new Configuration();
        private Authentication _authenticationState = new Authentication();
        private bool _mpaEnabled;
        private string _vpnAddress;
        private string _stsExemptedNetworks;
        /// <summary>
        /// The host names of each app that DnsService watches for this manager, keyed by app id.
        /// </summary>
        private readonly Dictionary<string, List<string>> _monitoredHosts = new Dictionary<string, List<string>>();
        private readonly object _cleanupLock = new object();
        private bool _cleanedUp;

        private FlowManager() { }

        #region public methods
        public override void StartProcessing(bool restart = false)
        {
            base.StartProcessing(restart);
            Subscribe(typeof(Configuration));
            Subscribe(typeof(Authentication));
            Subscribe(typeof(RegisterResponse));
            Subscribe(typeof(Tunnel));
            Subscribe(typeof(UICommandAppMessage));
            Subscribe(typeof(TamperProof));

            // On restart the flows, the engine and the driver channel are kept as they are.
            if (!restart)
            {
                Initialize();
            }
            PublishControllerReady();
        }

        public override void StopProcessing()
        {
            base.StopProcessing();
            UnSubscribe(typeof(Configuration));
            UnSubscribe(typeof(Authentication));
            UnSubscribe(typeof(RegisterResponse));
            UnSubscribe(typeof(Tunnel));
            UnSubscribe(typeof(UICommandAppMessage));
            UnSubscribe(typeof(TamperProof));
        }

        /// <summary>
        /// Exit cleanup, once: closes the driver channel, takes the flows out with their DNS flows
        /// and NRPT rules, removes the sublayer and provider, and closes the engine. Each step runs
        /// even if one before failed.
        /// </summary>
        public void Cleanup()
        {
            lock (_cleanupLock)
            {
                if (_cleanedUp || _flowService == null)
                {
                    return;
                }
                _cleanedUp = true;
            }

            _logService.LogInfo("Clean up the flows");
            try
            {
                _flowService.DriverStopped();
            }
            catch (Exception e)
            {
                _logService.LogError($"Close driver channel exception {e}");
            }
            try
            {
                RemoveFlows(flowInfo => true).Wait();
            }
            catch (Exception e)
            {
                _logService.LogError($"Remove flows exception {e}");
            }
            try
            {
                _flowService.CleanUp();
            }
            catch (Exception e)
            {
                _logService.LogError($"Clean up filtering platform exception {e}");
            }
        }
        #endregion

        #region event handlers
        protected override async Task HandleTamperProofEvent(PubSubEventArgs<TamperProof> e)
        {
            // Every controller runs now. The first FlowData goes out at once, so nobody holds a
            // null one; then the flows restored from the last run are set up again (their filters
            // closed with that run's engine session).
            if (e.Action.Equals("Start"))
            {
                PublishFlowData("");
                if (await SyncFlows(reapply: true))
                {
                    PublishFlowData("");
                }
            }
            else if (e.Action.Equals(TypeName))
            {
                PublishFlowData("");
            }
        }

        protected override async Task HandleUICommandAppEvent(PubSubEventArgs<UICommandAppMessage> e)
        {
            var command = e.State.Params;
            _logService.LogInfo($"Handle UI command {command.Type} for app {command.Id}");
            try
            {
                switch (command.Type)
                {
                    case UICommandApp.LAUNCH:
                    case UICommandApp.CONNECT:
                        await Connect(command.Id);
                        break;
                    case UICommandApp.DISCONNECT:
                        if (_flowData.applicationFlowInfo.TryGetValue(command.Id, out var flowInfo))
                        {
                            SetFlowInfo(command.Id, await DisconnectApp(flowInfo));
                        }
                        break;
                    case UICommandApp.MPA_APP_EXTEND_SESSION:
                        ExtendSession(command.Id);
                        break;
                }
            }
            catch (Exception ex)
            {
                _logService.LogError($"UI command {command.Type} for app {command.Id} exception {ex}");
            }

            // UIStateManager replies to app commands only from FlowData, so every one is answered
            // here, also the access commands that AuthenticationManager carries out.
            lock (_flowData.globalLock)
            {
                _flowData.commandResponses[e.State.Id] = new CommandResponse { Id = e.State.Id, Result = new CommandResult(), Error = new Error() };
            }
            PublishFlowData("");
        }

        protected override async Task HandleAuthenticationEvent(PubSubEventArgs<Authentication> e)
        {
            _authenticationState = e.State;
            var mpa = e.State.mpa_state_info;
            var changed = false;
            var action = "";

            if (e.State.State == Authentication.AUTHENTICATION_STATE_UNAUTHENTICATED)
            {
                // Signed out: no flow outlives the session.
                changed = await RemoveFlows(flowInfo => true);
                action = FlowData.RESTART;
            }
            else if (_mpaEnabled && !mpa.mpa_enable)
            {
                _logService.LogInfo("Application access disabled, remove the application flows");
                changed = await RemoveFlows(flowInfo => flowInfo.ApplicationId != STS_APP_ID);
                action = FlowData.RESTART;
            }
            else if (!_mpaEnabled && mpa.mpa_enable)
            {
                changed = await ConnectAlwaysOnApps();
            }
            _mpaEnabled = e.State.State != Authentication.AUTHENTICATION_STATE_UNAUTHENTICATED && mpa.mpa_enable;

            changed |= MarkExpiredFlows(mpa);
            if (changed)
            {
                PublishFlowData(action);
            }
        }

        protected override async Task HandleConfigurationEvent(PubSubEventArgs<Configuration> e)
        {
            if (!e.Action.Equals(Configuration.ACTION_CONFIG_UPDATE) || e.State == null)
            {
                return;
            }

            _configurationState = e.State;
            var reapply = SetVpnParameters(e.State);
            if (await SyncFlows(reapply))
            {
                PublishFlowData("");
            }
        }

        protected override Task HandleRegisterResponseEvent(PubSubEventArgs<RegisterResponse> e)
        {
            _flowService.SetTenantId(e.State.tenant_id);
            return Task.CompletedTask;
        }

        /// <summary>
        /// A failover moves the tunnel to another gateway; the flows are set up again with its
        /// address.
        /// </summary>
        protected override async Task HandleTunnelEvent(PubSubEventArgs<Tunnel> e)
        {
            if (e.Action.Equals("RestartUI") || e.Action.Equals("STATS"))
            {
                return;
            }

            var peers = e.State.Info.Wireguard;
            if (peers != null && e.State.Info.PrimaryTunnel < peers.Count && SetVpnAddress(peers[e.State.Info.PrimaryTunnel].ip))
            {
                if (await SyncFlows(reapply: true))
                {
                    PublishFlowData("");
                }
            }
        }

        /// <summary>
        /// A watched host resolves to other addresses (raised on DnsService's poll): the policy is
        /// handled again on this manager's queue, which sets the flows of host names up anew.
        /// </summary>
        private void HandleHostChanged(object sender, DnsChangedEventArgs e)
        {
            _logService.LogInfo($"Addresses of {e.Updated.HostName} changed");
            _notifyQueueWriter.TryWrite(new PubSubEventArgs<Configuration>(_configurationState, Configuration.ACTION_CONFIG_UPDATE));
        }
        #endregion

        #region private methods
        private void Initialize()
        {
            _configurationState = StateStore.GetInstance.ConfigurationData?.Clone() ?? new Configuration();
            _authenticationState = StateStore.GetInstance.AuthenticationData?.Clone() ?? new Authentication();
            _mpaEnabled = _authenticationState.mpa_state_info.mpa_enable;
            _flowData = StateStore.GetInstance.FlowStateData?.Clone() ?? new FlowData();

            try
            {
                _flowService = FlowService.GetInstance;
                var registerResponse = StateStore.GetInstance.RegisterResponseData;
                if (registerResponse != null)
                {
                    _flowService.SetTenantId(registerResponse.tenant_id);
                }
                SetVpnParameters(_configurationState);
                _flowService.DriverStarted();
            }
            catch (Exception e)
            {
                _logService.LogError($"Start filtering platform or driver channel exception {e}");
            }
            try
            {
                DnsService.GetInstance.InitNRPTRulesFromApplicationFlowInfos(_flowData);
            }
            catch (Exception e)
            {
                _logService.LogError($"Restore NRPT rules exception {e}");
            }
        }

        /// <summary>
        /// Connects a network application of the policy while application access is on. A flow
        /// that is up is only marked used; an expired one waits for the session to be extended.
        /// </summary>
        private async Task Connect(string appId)
        {
            var app = FindNetworkApp(appId);
            if (app == null || !_authenticationState.mpa_state_info.mpa_enable)
            {
                _logService.LogInfo($"App {appId} has no network access to connect, or application access is off");
                return;
            }

            if (_flowData.applicationFlowInfo.TryGetValue(appId, out var flowInfo) &&
                (flowInfo.FlowState == FlowState.connected || flowInfo.FlowState == FlowState.expired))
            {
                flowInfo.RecentlyUsed = DateTime.UtcNow;
                return;
            }

            await ConnectApp(app);
        }

        /// <summary>
        /// Sets up the flow of one application, in the given session or a new one: the app's names
        /// are given NRPT rules and DNS flows, then resolved, and the filters take the addresses. The
        /// work is done on a copy, which replaces the published flow when done; an earlier flow of
        /// the app is replaced in the engine after the new one is in.
        /// </summary>
        private async Task ConnectApp(AppData app, ApplicationSession session = null)
        {
            _flowData.applicationFlowInfo.TryGetValue(app.id, out var previous);
            var flowInfo = previous?.Clone() ?? new ApplicationFlowInfo();
            flowInfo.ApplicationName = app.name;
            flowInfo.ApplicationId = app.id;
            flowInfo.ApplicationIndex = _configurationState.applications.IndexOf(app);
            flowInfo.IsApplicable = app.IsApplicable;
            flowInfo.RecentlyUsed = DateTime.UtcNow;
            flowInfo.ApplicationSession = session ?? NewSession(app.application_access.network_access.authentication_timeout);
            flowInfo.FlowState = FlowState.connecting;
            SetFlowInfo(app.id, flowInfo.Clone());
            PublishFlowData("");

            try
            {
                // Both resolving and the NRPT rules work on the app's destination list, so they
                // get a copy of the app.
                var appData = app.Clone();
                appData.application_access.network_access.destination_details ??= new List<DestinationDetails>();
                var dnsInfos = _configurationState.dns_info ?? new List<DnsInfo>();
                // The NRPT rules and DNS flows take the app's names first, so that names only the
                // policy's DNS servers know are resolved through them; resolving then extends
                // the same list with the addresses.
                flowInfo.DestinationDetails = appData.application_access.network_access.destination_details;
                await DnsService.GetInstance.AddNrptForDomain(appData, dnsInfos, flowInfo);
                await _flowService.AddDnsFlow(dnsInfos, flowInfo);
                await MonitorHosts(appData);
                await _flowService.ResolveHostName(appData);

                // The DNS flow needed the names; the filters take the addresses they resolved to.
                flowInfo.DestinationDetails.RemoveAll(destination => FlowService.IsHostName(destination.destination));
                var added = await _flowService.UpdateApplicationFlow(flowInfo, ExemptedNetworks());
                flowInfo.FlowState = added ? FlowState.connected : FlowState.error;
                if (added)
                {
                    _flowService.PublishIoctlEvent(new FlowService.IoctlMessage { type = FlowService.IoctlMessageType.SessionInformation, data = flowInfo });
                }
            }
            catch (Exception e)
            {
                _logService.LogError($"Connect app {app.name} exception {e}");
                flowInfo.FlowState = FlowState.error;
            }

            _logService.LogInfo($"App {app.name} flow {flowInfo.FlowState}");
            SetFlowInfo(app.id, flowInfo);
        }

        /// <summary>
        /// Takes a flow out of the engine, with its DNS flows and NRPT rules, and returns the
        /// disconnected copy.
        /// </summary>
        private async Task<ApplicationFlowInfo> DisconnectApp(ApplicationFlowInfo flowInfo)
        {
            var disconnected = flowInfo.Clone();
            try
            {
                UnMonitorHosts(flowInfo.ApplicationId);
                (var removed, var removedFilters) = await _flowService.RemoveApplicationFlow(disconnected);
                if (removed)
                {
                    disconnected.ApplicationFilterInfo.FilterKeys.RemoveAll(removedFilters.FilterKeys.Contains);
                    disconnected.ApplicationFilterInfo.ProviderContextIds.Clear();
                }
                await _flowService.RemoveDnsFlow(disconnected);
                await DnsService.GetInstance.RemoveAllNrptRuleAdded(disconnected, _flowData);
            }
            catch (Exception e)
            {
                _logService.LogError($"Disconnect app {flowInfo.ApplicationName} exception {e}");
            }

            disconnected.FlowState = FlowState.disconnected;
            return disconnected;
        }

        /// <summary>
        /// Disconnects and drops the flows chosen; those that hold nothing are only dropped.
        /// </summary>
        private async Task<bool> RemoveFlows(Func<ApplicationFlowInfo, bool> which)
        {
            var flows = _flowData.applicationFlowInfo.Values.Where(which).ToList();
            foreach (var flowInfo in flows)
            {
                if (flowInfo.FlowState != FlowState.none && flowInfo.FlowState != FlowState.disconnected)
                {
                    await DisconnectApp(flowInfo);
                }
                SetFlowInfo(flowInfo.ApplicationId, null);
            }
            return flows.Count > 0;
        }

        /// <summary>
        /// Brings the flows in line with the policy: flows of apps it no longer holds go, the
        /// traffic-steering flow follows the steering app, always-on apps connect. A flow that is
        /// up, or failed, is set up again when its app's destinations differ from those it holds
        /// (host names always do, so they are resolved again), or with reapply, for the VPN
        /// parameters the contexts carry.
        /// </summary>
        private async Task<bool> SyncFlows(bool reapply)
        {
            var changed = await RemoveFlows(flowInfo => flowInfo.ApplicationId != STS_APP_ID && FindNetworkApp(flowInfo.ApplicationId) == null);
            foreach (var flowInfo in _flowData.applicationFlowInfo.Values.ToList())
            {
                var app = FindNetworkApp(flowInfo.ApplicationId);
                if (app != null && (flowInfo.FlowState == FlowState.connected || flowInfo.FlowState == FlowState.connecting || flowInfo.FlowState == FlowState.error) &&
                    (reapply || flowInfo.Clone().IsDestinationChanged(new List<DestinationDetails>(app.application_access.network_access.destination_details ?? new List<DestinationDetails>()))))
                {
                    await ConnectApp(app, flowInfo.ApplicationSession);
                    changed = true;
                }
            }
            changed |= await SyncStsFlow(reapply);
            changed |= await ConnectAlwaysOnApps();
            return changed;
        }

        /// <summary>
        /// Keeps the traffic-steering flow of the steering app's destinations and the exempted
        /// networks; without the app the flow goes.
        /// </summary>
        private async Task<bool> SyncStsFlow(bool reapply)
        {
            var stsApp = _configurationState.applications?.Find(app => app.id == STS_APP_ID);
            var destinations = stsApp?.application_access?.sts_access?.destination_details;
            _flowData.applicationFlowInfo.TryGetValue(STS_APP_ID, out var previous);
            if (destinations == null)
            {
                return await RemoveFlows(flowInfo => flowInfo.ApplicationId == STS_APP_ID);
            }

            var exemptedNetworks = ExemptedNetworks();
            if (!reapply && previous != null && previous.FlowState == FlowState.connected &&
                string.Join(",", exemptedNetworks) == _stsExemptedNetworks &&
                !previous.Clone().IsDestinationChanged(new List<DestinationDetails>(destinations)))
            {
                return false;
            }

            var flowInfo = previous?.Clone() ?? new ApplicationFlowInfo();
            flowInfo.ApplicationName = stsApp.name;
            flowInfo.ApplicationId = STS_APP_ID;
            flowInfo.ApplicationIndex = _configurationState.applications.IndexOf(stsApp);
            flowInfo.IsApplicable = stsApp.IsApplicable;
            flowInfo.ApplicationSession = new ApplicationSession { StartTime = DateTime.UtcNow, ExpireTime = DateTime.MaxValue };
            flowInfo.DestinationDetails = new List<DestinationDetails>(destinations);
            try
            {
                var added = await _flowService.UpdateApplicationFlow(flowInfo, exemptedNetworks);
                flowInfo.FlowState = added ? FlowState.connected : FlowState.error;
            }
            catch (Exception e)
            {
                _logService.LogError($"Traffic steering flow exception {e}");
                flowInfo.FlowState = FlowState.error;
            }
            _stsExemptedNetworks = string.Join(",", exemptedNetworks);
            _logService.LogInfo($"Traffic steering flow {flowInfo.FlowState}, {destinations.Count} destinations");
            SetFlowInfo(STS_APP_ID, flowInfo);
            return true;
        }

        /// <summary>
        /// Connects the always-on network apps that have no flow up, while application access is on.
        /// </summary>
        private async Task<bool> ConnectAlwaysOnApps()
        {
            if (!_authenticationState.mpa_state_info.mpa_enable)
            {
                return false;
            }

            var changed = false;
            foreach (var app in _configurationState.applications?.ToList() ?? new List<AppData>())
            {
                if (app.application_access?.network_access?.initialization_mode != InitializationModeType.always_on.ToString() ||
                    _flowData.applicationFlowInfo.TryGetValue(app.id, out var flowInfo) &&
                    (flowInfo.FlowState == FlowState.connected || flowInfo.FlowState == FlowState.connecting || flowInfo.FlowState == FlowState.expired))
                {
                    continue;
                }
                await ConnectApp(app);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Starts a new session for a connected app and sends its end to the driver; an expired
        /// flow stays expired until the user signs in again.
        /// </summary>
        private void ExtendSession(string appId)
        {
            if (!_flowData.applicationFlowInfo.TryGetValue(appId, out var flowInfo) || flowInfo.FlowState != FlowState.connected)
            {
                return;
            }

            lock (_flowData.globalLock)
            {
                flowInfo.ApplicationSession = NewSession(FindNetworkApp(appId)?.application_access.network_access.authentication_timeout);
            }
            _logService.LogInfo($"Session of app {flowInfo.ApplicationName} extended to {flowInfo.ApplicationSession.ExpireTime}");
            _flowService.PublishIoctlEvent(new FlowService.IoctlMessage { type = FlowService.IoctlMessageType.SessionExpiration, data = flowInfo });
        }

        /// <summary>
        /// Connected flows whose session has ended become expired, as does the app that
        /// AuthenticationManager reports expired (re-authenticate with no time left).
        /// </summary>
        private bool MarkExpiredFlows(MpaInformation mpa)
        {
            var expiredApp = mpa.mpa_state == MpaInformation.MPA_REAUTHENTICATE && mpa.mpa_timeout == 0 ? mpa.app_id : null;
            var changed = false;
            lock (_flowData.globalLock)
            {
                foreach (var flowInfo in _flowData.applicationFlowInfo.Values)
                {
                    if (flowInfo.ApplicationId != STS_APP_ID && flowInfo.FlowState == FlowState.connected &&
                        (flowInfo.ApplicationSession.ExpireTime <= DateTime.UtcNow || flowInfo.ApplicationId == expiredApp))
                    {
                        _logService.LogInfo($"Session of app {flowInfo.ApplicationName} expired");
                        flowInfo.FlowState = FlowState.expired;
                        changed = true;
                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// A session from now: the app's own timeout, else the profile's application session
        /// timeout; no timeout at all gives DateTime.MaxValue.
        /// </summary>
        private ApplicationSession NewSession(AuthenticationTimeoutApplication timeout)
        {
            var profileTimeout = _configurationState.ts?.connection_profile?.mpa_session_timeout;
            var noTimeout = timeout != null ? timeout.no_timeout : profileTimeout?.no_timeout ?? true;
            var seconds = timeout != null ? timeout.timeout : profileTimeout?.timeout ?? 0;
            var now = DateTime.UtcNow;
            return new ApplicationSession { StartTime = now, ExpireTime = noTimeout || seconds <= 0 ? DateTime.MaxValue : now.AddSeconds(seconds) };
        }

        /// <summary>
        /// Passes the client address and the gateways' tunnel addresses to FlowService; the first
        /// gateway is the VPN address until the tunnel names its primary. True when that changed.
        /// </summary>
        private bool SetVpnParameters(Configuration configuration)
        {
            if (!string.IsNullOrEmpty(configuration.client_ip))
            {
                _flowService.SetClientVpnAddress(configuration.client_ip);
            }

            var peers = configuration.ts?.wireguard;
            if (peers == null || peers.Count == 0)
            {
                return false;
            }
            _flowService.SetPrivateVpnAddresses(peers.Select(peer => peer.ip).ToList());
            return _vpnAddress == null && SetVpnAddress(peers[0].ip);
        }

        private bool SetVpnAddress(string vpnAddress)
        {
            if (vpnAddress == null || vpnAddress == _vpnAddress)
            {
                return false;
            }
            _vpnAddress = vpnAddress;
            _flowService.SetVpnAddress(vpnAddress);
            return true;
        }

        /// <summary>
        /// Has DnsService watch the host names of the app, so that its flow follows their
        /// addresses, and one whose names do not resolve yet is set up once they do.
        /// </summary>
        private async Task MonitorHosts(AppData app)
        {
            var hosts = app.application_access.network_access.destination_details.Select(destination => destination.destination)
                .Where(FlowService.IsHostName).Distinct().ToList();
            UnMonitorHosts(app.id, hosts);
            _monitoredHosts[app.id] = hosts;
            foreach (var host in hosts)
            {
                await DnsService.GetInstance.MonitorDns(host, HandleHostChanged);
            }
        }

        /// <summary>
        /// Stops watching the host names of the app, except those kept and those another app uses.
        /// </summary>
        private void UnMonitorHosts(string appId, List<string> kept = null)
        {
            if (!_monitoredHosts.Remove(appId, out var hosts))
            {
                return;
            }
            foreach (var host in hosts.Except(kept ?? new List<string>()).Where(host => !_monitoredHosts.Values.Any(other => other.Contains(host))))
            {
                DnsService.GetInstance.UnMonitorDns(host, HandleHostChanged);
            }
        }

        private AppData FindNetworkApp(string appId)
        {
            return _configurationState.applications?.Find(app => app.id == appId && app.application_access?.network_access != null);
        }

        private List<string> ExemptedNetworks()
        {
            // Only address entries take the CIDR form; FlowService skips the names and URLs.
            return (_configurationState.ts?.connection_profile?.routing?.exempted_networks ?? new List<string>())
                .Select(network => System.Net.IPAddress.TryParse(network.Split('/')[0], out _) ? TunnelManager.ExemptedNetworkToCidr(network) : network).ToList();
        }

        /// <summary>
        /// Puts an app's flow into FlowData, or takes it out for null, under the lock the readers
        /// of the published FlowData take.
        /// </summary>
        private void SetFlowInfo(string appId, ApplicationFlowInfo flowInfo)
        {
            lock (_flowData.globalLock)
            {
                if (flowInfo == null)
                {
                    _flowData.applicationFlowInfo.TryRemove(appId, out _);
                }
                else
                {
                    _flowData.applicationFlowInfo[appId] = flowInfo;
                }
            }
        }

        private void PublishFlowData(string action)
        {
            Publish(new PubSubEventArgs<FlowData>(_flowData, action));
        }
        #endregion
    }
}
