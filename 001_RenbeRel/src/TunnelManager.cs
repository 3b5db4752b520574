using RenbeRel.Services.Logging;
using RenbeRel.Services.TrustNetworkDetector;
using Microsoft.Extensions.Logging;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using static RenbeRel.Models.Extensions;

namespace RenbeRel
{
    /// <summary>
    /// The constructor is private, so no code outside this class can create an instance with new.
    /// All tunnel work runs through the overridden Handle*Event methods and the poll loop, which
    /// share the mutable fields below without locks, except for the exempted-host IP cache.
    /// </summary>
    public sealed class TunnelManager : ControllerBase<TunnelManager>
    {
        #region private const
        private const string ALLOWED_IP_DEFAULT_ROUTE = "0.0.0.0";
        /// <summary>
        /// GetIpHostEntryForHost counts each retryable socket error and retries while the count
        /// stays below this value. With 4 the lookup is tried at most four times, with three waits
        /// in between.
        /// </summary>
        private const int DNS_MAX_RETRIES = 4;
        /// <summary>
        /// Milliseconds between DNS retries: three waits of 4000 ms add up to 12 s before the last
        /// attempt, and VpnServerDnsHasChanged and CreateTunnelConfig block their caller for that
        /// whole time.
        /// </summary>
        private const int DNS_RETRY_DELAY = 4000;

        /// <summary>
        /// Seconds between two poll ticks above which CheckWakeFromSleep reports a WAKE event and
        /// asks for an adapter reset on the next tunnel update.
        /// </summary>
        private const int WAKE_FROM_SLEEP_TIME_DELTA_FIVE_MIN = 300;
        /// <summary>
        /// Seconds between two poll ticks above which, if the larger threshold is not reached,
        /// CheckWakeFromSleep asks for the authentication timer to be updated.
        /// </summary>
        private const int WAKE_FROM_SLEEP_TIME_DELTA_TEN_SEC = 10;
        /// <summary>
        /// CheckTunnelStats publishes stats on every tick but writes them to the log only after
        /// more than this many seconds since the last write.
        /// </summary>
        private const int PRINT_STATS_TIME = 60;
        #endregion

        #region private property
        // non-static data
        private CancellationTokenSource _timerCancelTokenSource;
        /// <summary>
        /// Its token is passed to the trusted-network check in IsNetworkTrusted. StopProcessing
        /// cancels it, and that cancellation makes the check report the network as trusted.
        /// </summary>
        private CancellationTokenSource _trustCancelTokenSource;
        /// <summary>
        /// The live tunnel state that every published Tunnel event carries. InitTunnelStateInfo
        /// replaces it with a fresh object, and SetPreviousStateForTunnelState swaps in the saved
        /// one, so other code should not hold on to an old reference.
        /// </summary>
        private Models.Tunnel _tunnelState;
        /// <summary>
        /// The last policy this class applied, as a copy. It stays null until the first
        /// configuration arrives, and ProcessConfigChange reads null as a cold start that needs a
        /// full Interface change.
        /// </summary>
        private Models.Configuration _configurationState;
        private Models.ProbeState _probeState;
        private Models.DeviceStatus _deviceStatus;
        private Models.Authentication _authenticationState;
        /// <summary>
        /// These two hold the saved tunnel and policy that Initialize loads, and Start consumes
        /// them in RecoverTunnel. Both must be non-null for any recovery to happen.
        /// </summary>
        private Models.Tunnel _previousTunnelState;
        private Models.Configuration _previousConfigurationState;
        /// <summary>
        /// Set by every StartTunnel call from its isDefaultTunnel argument. It is true while the
        /// fail-closed tunnel built for an unauthenticated session runs, and then stats polling
        /// stops, STS is off, and authentication events treat the tunnel differently.
        /// </summary>
        private bool _isDefaultTunnelRunning;
        private Models.FlowData _flowDataState;
        /// <summary>
        /// The most recent TunnelConfig built and sent to the service by StartTunnel, PauseTunnel
        /// or UpdateAllowedIps.
        /// </summary>
        private TunnelConfig _tunnelConfig;
        private readonly ILogService _logService = LogService.GetInstance;
        /// <summary>
        /// Refreshed from TunnelService on start and whenever the registered change callback fires.
        /// When it is true, StartTunnel starts a network capture of probe and VPN server addresses,
        /// and HandleProbeEvent stops the capture.
        /// </summary>
        private bool _isGetLogDetails;


        #endregion

        #region private static data
        /// <summary>
        /// Guards writes to the exempted-host IP cache in RefreshExemptedHostIps. It is static, so
        /// every instance shares the same lock.
        /// </summary>
        private static readonly object _exemptedLock = new object();
        private DateTime _lastSleepCheck = DateTime.Now;
        private DateTime _lastStatsPrint = DateTime.Now;
        private readonly TunnelService _tunnelService = TunnelService.GetInstance;
        /// <summary>
        /// Holds "Connected", "Paused" or "Disabled", set by the UI command paths. FailoverTunnel
        /// reads it to restart a paused or disabled tunnel in the same paused form and to restore
        /// that status afterwards.
        /// </summary>
        private string _lastUICommandTunnel = "Connected";
        #endregion

        #region constructors / destructor / factory 

        private TunnelManager()
        {

        }

        #endregion

        #region DllImport
        /// <summary>
        /// P/Invoke into the Windows DNS client's ANSI entry point, which drops one host name from
        /// the resolver cache. ClearDnsCacheEntry reads a zero return as "was not in cache" and any
        /// other value as "cleared".
        /// </summary>
        [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCacheEntry_A")]
        static extern Int32 DnsFlushResolverCacheEntry(String hostName);
        #endregion

        #region private methods

        /// <summary>
        /// Runs on every StartProcessing. On a restart it keeps the running state as the state to
        /// recover. On a cold start it loads device, probe, authentication, flow, tunnel and policy
        /// records from StateStore, discards a saved policy that fails validation, and rebuilds the
        /// saved tunnel's runtime dictionaries so that Start can replay it.
        /// </summary>
        private void Initialize(bool restart)
        {
            // The sources are created fresh here because StopProcessing cancels and disposes the
            // previous pair, and a disposed source cannot hand out tokens.
            _trustCancelTokenSource = new CancellationTokenSource();
            _timerCancelTokenSource = new CancellationTokenSource();
            _isGetLogDetails = TunnelService.IsGetLogDetails();

            // On a restart the in-memory policy and tunnel become the "previous" pair, so Start
            // re-applies them in full through RecoverTunnel. StateStore is not read again on this
            // path.
            if (restart)
            {
                _previousConfigurationState = _configurationState;
                _previousTunnelState = _tunnelState;

                return;
            }

            // Each record falls back to a fresh default when the store holds none. Authentication
            // defaults to UNAUTHENTICATED, so the not-authenticated checks in the handlers hold
            // until an authentication event arrives.
            _deviceStatus = StateStore.GetInstance.DeviceStatusData is null ? new Models.DeviceStatus() : StateStore.GetInstance.DeviceStatusData.Clone();
            _probeState = StateStore.GetInstance.ProbeStateData is null ? new Models.ProbeState() : StateStore.GetInstance.ProbeStateData.Clone();
            _authenticationState = StateStore.GetInstance.AuthenticationData is null ? new Models.Authentication() { State = "UNAUTHENTICATED" } : StateStore.GetInstance.AuthenticationData.Clone();

            Models.Tunnel savedTunnelState = StateStore.GetInstance.TunnelData?.Clone();
            Models.Configuration savedConfiguration = StateStore.GetInstance.ConfigurationData?.Clone();

            _flowDataState = StateStore.GetInstance.FlowStateData is not null ? StateStore.GetInstance.FlowStateData.Clone() : new Models.FlowData();

            TunnelService.GetInstance.ReAllocateCnatList(_flowDataState);

            if (savedConfiguration is not null)
            {
                // The key pair is read from separate storage and attached only to a saved policy
                // that passes isValid(true). StartTunnel refuses any configuration whose _keyPair
                // is null.
                if (savedConfiguration.isValid(true))
                {
                    savedConfiguration._keyPair = StateStore.GetInstance.GetKeyPairFromStorage();
                }
                else
                {
                    // An invalid saved policy also discards the saved tunnel, so the check at the
                    // next step returns and nothing is recovered.
                    savedConfiguration = null;
                    savedTunnelState = null;
                }
            }

            // An empty state until Start recovers the saved one, so events handled before it find one.
            InitTunnelStateInfo();
            // Both the saved tunnel and the saved policy are needed, because recovery replays the
            // policy against the tunnel's saved status.
            if (savedTunnelState is null || savedConfiguration is null)
            {
                return;
            }

            _previousTunnelState = savedTunnelState;
            _previousConfigurationState = savedConfiguration;

            // The dictionaries from storage are replaced by empty ones. The saved tunnel is then
            // placed back into the active or paused map according to its saved status, keyed by
            // its saved name.
            _previousTunnelState.Info._failedTunnels = new Dictionary<string, DateTime>();
            _previousTunnelState.Info._activeTunnels = new Dictionary<string, Models.Configuration>();
            _previousTunnelState.Info._pausedTunnels = new Dictionary<string, Models.Configuration>();
            _previousTunnelState.Info._commandResponses = new Dictionary<string, Models.CommandResponse>();
            // Built from the saved policy while _deviceStatus already holds the loaded record,
            // which matters because CreateExemptedHostList adds web probe hosts in a captive
            // portal.
            _previousTunnelState.Info._exemptedHosts = CreateExemptedHostList(_previousConfigurationState);
            // Connected and Connecting count as active and Paused counts as paused. Any other
            // status, Disabled included, leaves both maps empty, so EnabledTunnelCount reads 0 for
            // it.
            switch (_previousTunnelState.Info.Status)
            {
                case "Connected":
                case "Connecting":
                    _previousTunnelState.Info._activeTunnels.TryAdd(_previousTunnelState.Info._tunnelName, _previousConfigurationState);
                    break;
                case "Paused":
                    _previousTunnelState.Info._pausedTunnels.TryAdd(_previousTunnelState.Info._tunnelName, _previousConfigurationState);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Picks a path by the saved status: Paused and Disabled have their own handlers, and every
        /// other status gets a fresh state and a full policy apply. A tunnel that comes back
        /// Connected then replays a saved pause or disable command.
        /// </summary>
        private async Task RecoverTunnel(Models.Tunnel previousTunnelState, Models.Configuration previousConfigurationState)
        {
            // After a restart the running configuration is still held; it is dropped so the saved
            // one is applied in full, as on a cold start, and not compared with itself.
            _configurationState = null;
            // For example, a saved status of "Connecting" takes the default branch and is
            // restarted like a cold start. It keeps only the saved start time, and only once it
            // reads Connected.
            switch (previousTunnelState.Info.Status)
            {
                case "Paused":
                    _logService.LogInfo("Recover paused tunnel");
                    await RecoverPausedTunnel(previousTunnelState, previousConfigurationState);
                    break;
                case "Disabled":
                    _logService.LogInfo("Recover disabled tunnel");
                    await RecoverDisabledTunnel(previousTunnelState, previousConfigurationState);
                    break;
                default:
                    _logService.LogInfo("Recover tunnel");
                    // With _configurationState cleared just above, ProcessConfigChange sees a
                    // first policy and requests Changes.Interface, so StartTunnel runs unless the
                    // tunnel is disabled, paused or failing open.
                    InitTunnelStateInfo(previousTunnelState);
                    await ProcessConfigChange(previousConfigurationState);

                    // StartTunnel leaves an ordinary tunnel in "Connecting" until a probe reports
                    // ACTIVE. This block therefore runs only when the status already reads
                    // Connected, for example for the default tunnel or an earlier probe event.
                    if (_tunnelState.Info.Status == "Connected")
                    {
                        _logService.LogInfo("Check to recover ui tunnel command");
                        _tunnelState.Info._tunnelStartTime = previousTunnelState.Info._tunnelStartTime;
                        await RecoverUITunnelCommand();
                    }
                    break;
            }
        }

        /// <summary>
        /// Starts the tunnel normally first, then pauses it again unless the last UI command was
        /// pause_cancel. The pause end time comes from the saved state, so the remaining pause
        /// keeps counting from before the restart.
        /// </summary>
        private async Task RecoverPausedTunnel(Models.Tunnel previousTunnelState, Models.Configuration previousConfigurationState)
        {
            // Read before the tunnel starts, since the start path itself publishes commands.
            Models.UICommandTunnelMessage lastTunnelCommand = StateStore.GetInstance.UICommandTunnelMessageData;
            string lastTunnelCommandType = lastTunnelCommand?.Params.Type;

            InitTunnelStateInfo(previousTunnelState);
            await ProcessConfigChange(previousConfigurationState);

            if (_tunnelState.Info.Status == "Connected" || _tunnelState.Info.Status == "Connecting")
            {
                _tunnelState.Info.PauseDisableEndTime = previousTunnelState.Info.PauseDisableEndTime;
                _tunnelState.Info._tunnelStartTime = previousTunnelState.Info._tunnelStartTime;

                // A missing command or any type other than pause_cancel re-pauses. For example, a
                // saved "pause" re-pauses, while a saved "pause_cancel" leaves the tunnel running.
                if (lastTunnelCommandType is null || !lastTunnelCommandType.Equals("pause_cancel"))
                {
                    _tunnelState.Info.Status = "Paused";
                    _tunnelState.Info.PauseDisableStartTime = DateTime.Now;
                    _tunnelState.Info.PauseDisableEndTime = previousTunnelState.Info.PauseDisableEndTime;
                    // This is set to the full pause_timeout, while the end time stays the saved
                    // one. The poll timer's CheckPausedDisabledTunnel recomputes the remaining
                    // time from the end time on its next tick, so for example 600 s left of a 900
                    // s pause soon shows as 600.
                    _tunnelState.Info.RemainingPauseDisable = _configurationState.ts.connection_profile.pause_settings.pause_timeout;
                    await PauseTunnel(_tunnelState.Info._tunnelName);
                    var pausedEvent = new PubSub.PubSubEventArgs<Models.Tunnel>(_tunnelState, "PAUSED");

                    _logService.LogInfo($"Paused until {_tunnelState.Info.PauseDisableEndTime}");
                    _lastUICommandTunnel = "Paused";
                    Publish<PubSub.PubSubEventArgs<Models.Tunnel>>(pausedEvent);
                }
            }

        }

        /// <summary>
        /// Does not start a tunnel. It adopts the saved tunnel object and policy directly and marks
        /// the last UI command as Disabled. A tunnel is started only if the last saved command was
        /// "enable", which is then replayed through the UI command handler.
        /// </summary>
        private async Task RecoverDisabledTunnel(Models.Tunnel previousTunnelState, Models.Configuration previousConfigurationState)
        {
            string lastTunnelCommandType = (StateStore.GetInstance.UICommandTunnelMessageData)?.Params.Type;

            // The saved object keeps the empty maps set in Initialize, because a Disabled status
            // adds no entry, so EnabledTunnelCount is 0 afterwards.
            SetPreviousStateForTunnelState(previousTunnelState);

            // Assigned without ProcessConfigChange, so no address allocation and no tunnel start
            // happen here. The poll timer later resumes the tunnel with "enable" when the disable
            // period ends, unless disable_timeout is 0.
            _configurationState = previousConfigurationState;
            _lastUICommandTunnel = "Disabled";

            // Replaying "enable" goes through the same handler as a live UI command: it starts the
            // tunnel, sets Connected when the start worked, and publishes STARTED.
            if (lastTunnelCommandType is not null && lastTunnelCommandType.Equals("enable"))
            {
                Models.UICommandTunnel uiCommandTunnelParams = new Models.UICommandTunnel();
                uiCommandTunnelParams.Type = "enable";
                var uiCommandTunnelMessage = new Models.UICommandTunnelMessage(uiCommandTunnelParams);
                var uiCommandTunnelEventArgs = new PubSub.PubSubEventArgs<Models.UICommandTunnelMessage>(uiCommandTunnelMessage, "");

                await HandleUICommandTunnelEvent(uiCommandTunnelEventArgs);
            }
        }

        /// <summary>
        /// Only "pause" and "disable" are replayed. Both handlers require a Connected status, which
        /// RecoverTunnel checks before it calls here.
        /// </summary>
        private async Task RecoverUITunnelCommand()
        {
            var uiCommandTunnelMessage = StateStore.GetInstance.UICommandTunnelMessageData;
            var lastTunnelCommandType = uiCommandTunnelMessage?.Params.Type;

            if (lastTunnelCommandType is not null)
            {
                // Other saved types, such as "enable" or "response_sent", are ignored because the
                // tunnel is already running.
                if (lastTunnelCommandType.Equals("pause") ||
                    lastTunnelCommandType.Equals("disable"))
                {
                    await HandleUICommandTunnelEvent(new PubSub.PubSubEventArgs<Models.UICommandTunnelMessage>(uiCommandTunnelMessage, ""));
                }
            }
        }

        /// <summary>
        /// Replaces _tunnelState with a new object whose maps, lists and cache are all empty. The
        /// tunnel name is empty as well, so the next StartTunnel names the tunnel after the
        /// policy's vpn_server.
        /// </summary>
        private void InitTunnelStateInfo(Models.Tunnel previousTunnelState = null)
        {
            _logService.LogInfo("Init tunnel state");
            _tunnelState = new Models.Tunnel();

            if (previousTunnelState is not null)
            {
                _tunnelState.Info.ExemptedNetworks = previousTunnelState.Info.ExemptedNetworks;
            }
            _tunnelState.Info._commandResponses = new Dictionary<string, Models.CommandResponse>();
            _tunnelState.Info._failedTunnels = new Dictionary<string, DateTime>();
            _tunnelState.Info._activeTunnels = new Dictionary<string, Models.Configuration>();
            _tunnelState.Info._pausedTunnels = new Dictionary<string, Models.Configuration>();
            // Set to now, so the first Connected poll tick after a start resolves the exempted
            // hosts, unless StartTunnel has already moved it forward.
            _tunnelState.Info._exemptedHostNextDnsRefreshTime = DateTime.Now;
            _tunnelState.Info._exemptedHostIpsCache = new Dictionary<string, Dictionary<IPAddress, DateTime>>();
            _tunnelState.Info._pausedTunnels = new Dictionary<string, Models.Configuration>();
            _tunnelState.Info.AddedRoutes = new List<string>();
            _tunnelState.Info.ExemptedNetworks = new List<string>();
            // StartTunnel fills an empty name with the VPN server name, and the active and paused
            // maps are keyed by that name.
            _tunnelState.Info._tunnelName = "";
        }

        /// <summary>
        /// Used by the Disabled recovery path. Cached exempted-host addresses are not reused from
        /// storage; RefreshExemptedHostIps fills the cache again on the next start.
        /// </summary>
        private void SetPreviousStateForTunnelState(Models.Tunnel previousTunnelState)
        {
            previousTunnelState.Info._exemptedHostIpsCache = new Dictionary<string, Dictionary<IPAddress, DateTime>>();
            _tunnelState = previousTunnelState;
        }

        /// <summary>
        /// Subscribes to the eight event types that StopProcessing later unsubscribes, registers
        /// the log-details callback, loads state, and announces readiness. No tunnel is started
        /// here: that waits for a tamper-proof event.
        /// </summary>
        public override void StartProcessing(bool restart = false)
        {
            base.StartProcessing(restart);

            Subscribe(typeof(Models.Configuration));
            Subscribe(typeof(Models.UICommandTunnelMessage));
            Subscribe(typeof(Models.UICommandLogoutMessage));
            Subscribe(typeof(Models.ProbeState));
            Subscribe(typeof(Models.DeviceStatus));
            Subscribe(typeof(Models.Authentication));
            Subscribe(typeof(Models.TamperProof));
            Subscribe(typeof(Models.FlowData));

            _tunnelService.RegisterIsGetLogDetailsChange(HandleIsGetLogDetailsChange);


            // Initialize runs after subscribing. The empty tunnel state it creates lets events
            // that arrive before Start find a non-null _tunnelState.
            Initialize(restart);

            PublishControllerReady();
        }

        /// <summary>
        /// The only caller of Start in this class, so recovery and the poll loop begin only after a
        /// tamper-proof event with action "Start" or "TunnelManager".
        /// </summary>
        protected override async Task HandleTamperProofEvent(PubSub.PubSubEventArgs<Models.TamperProof> e)
        {
            _logService.LogInfo($"Tunnel Handle event { e.Action }");

            if (e.Action.Equals("Start") || e.Action.Equals("TunnelManager")) { await  Start(); }
        }

        /// <summary>
        /// Recovers the saved tunnel first, and only then starts the poll loop, so the loop never
        /// sees a half-recovered state.
        /// </summary>
        private async Task Start()
        {
            if (_previousConfigurationState is not null && _previousTunnelState is not null)
            {
                await RecoverTunnel(_previousTunnelState, _previousConfigurationState);
            }

            // Fire-and-forget on the thread pool with a 1000 ms interval. The loop ends when
            // StopProcessing cancels the token.
            _ = Task.Run(() => PollTimer(interval: 1000, _timerCancelTokenSource.Token));
        }

        /// <summary>
        /// Reverses StartProcessing. Cancelling before disposing makes the poll loop's Task.Delay
        /// throw OperationCanceledException and exit, and makes any trusted-network check in
        /// progress return.
        /// </summary>
        public override void StopProcessing()
        {
            base.StopProcessing();
            _timerCancelTokenSource.Cancel();
            _trustCancelTokenSource.Cancel();
            _timerCancelTokenSource.Dispose();
            _trustCancelTokenSource.Dispose();

            // The same eight types subscribed in StartProcessing. Leaving one out would keep
            // delivering events to a stopped controller.
            UnSubscribe(typeof(Models.Configuration));
            UnSubscribe(typeof(Models.UICommandTunnelMessage));
            UnSubscribe(typeof(Models.UICommandLogoutMessage));
            UnSubscribe(typeof(Models.ProbeState));
            UnSubscribe(typeof(Models.DeviceStatus));
            UnSubscribe(typeof(Models.Authentication));
            UnSubscribe(typeof(Models.TamperProof));
            UnSubscribe(typeof(Models.FlowData));

            _tunnelService.UnRegisterIsGetLogDetailsChange(HandleIsGetLogDetailsChange);
        }

        /// <summary>
        /// Session loss (unauthenticated, or reauthentication with a zero timeout) stops every
        /// tunnel but the fail-closed one that runs while unauthenticated. Becoming authenticated
        /// ends that default tunnel if it was started while unauthenticated, and clears the
        /// signed-out flag.
        /// </summary>
        protected override async Task HandleAuthenticationEvent(PubSub.PubSubEventArgs<Models.Authentication> e)
        {
            // UI restarts and session extensions do not change the tunnel and do not overwrite the
            // stored authentication state.
            if (e.Action.Equals("RestartUI") ||
                e.Action.Equals("Extend current session") ||
                e.Action.Equals("Extend session for single app") ||
                e.Action.Equals("Extend session for all apps"))
            {
                return;
            }

            // A REAUTHENTICATE with a zero timeout always stops all tunnels. UNAUTHENTICATED stops
            // them only when the fail-closed default tunnel is not running, so that tunnel keeps
            // blocking traffic after the session ends.
            if ((e.State.State.Equals("REAUTHENTICATE") && e.State.Timeout == 0) ||
                (e.State.State.Equals("UNAUTHENTICATED") && !_isDefaultTunnelRunning))
            {
                _logService.LogInfo($"Stop tunnel leans on session timeout");

                await StopAllTunnels();

                var tunnelEvent = new PubSub.PubSubEventArgs<Models.Tunnel>(_tunnelState, "STOPPED");
                Publish<PubSub.PubSubEventArgs<Models.Tunnel>>(tunnelEvent);
            }
            else if (e.State.State.Equals("AUTHENTICATED"))
            {
                // This compares against the previous authentication state, because
                // _authenticationState is replaced only at the end of this method. The default
                // tunnel is disconnected only when it was started while the session was
                // UNAUTHENTICATED.
                if (_isDefaultTunnelRunning && _authenticationState.State.Equals("UNAUTHENTICATED"))
                {
                    await DisconnectTunnel();
                }
                _isDefaultTunnelRunning = false;
                _tunnelState.Info.UserSignedOut = false;
            }

            // Kept last so the checks above see the state from before this event.
            _authenticationState = e.State.Clone();

        }

        /// <summary>
        /// Only "ConfigUpdate" responses with a policy are applied. Other actions are logged and
        /// ignored.
        /// </summary>
        protected override async Task HandleRegisterResponseEvent(PubSub.PubSubEventArgs<Models.RegisterResponse> e)
        {
            _logService.LogInfo($"Handle Register Response Event Action {e.Action} Config Status {e.State.config?.Status}");
            if (e.Action.Equals("ConfigUpdate"))
            {
                await ProcessConfigChange(e.State.config);
            }
        }

        /// <summary>
        /// "InitPolicy" may start the fail-closed default tunnel. "SessionError" under a fail-open
        /// policy, and access forbidden, stop everything. "ConfigUpdate" applies a new policy. Any
        /// other action only logs.
        /// </summary>
        protected override async Task HandleConfigurationEvent(PubSub.PubSubEventArgs<Models.Configuration> e)
        {
            if (e.Action.Equals("RestartUI")) { return; }

            // An InitPolicy event never falls through to the update path: every branch inside
            // returns at the end.
            if (e.Action.Equals("InitPolicy"))
            {
                // The default tunnel is built only when the session is unauthenticated, or
                // reauthenticating with a zero timeout, the same test NotAuthenticated makes.
                if (_authenticationState.State.Equals("UNAUTHENTICATED") ||
                    (_authenticationState.State.Equals("REAUTHENTICATE") && _authenticationState.Timeout == 0))
                {
                    // It also needs a policy that fails closed and a tunnel currently
                    // Disconnected, so a running or paused tunnel is left alone.
                    if (e.State is not null && e.State.ts is not null && e.State.ts.connection_profile.failure_mode is not null &&
                        e.State.ts.connection_profile.failure_mode.Equals("closed") && _tunnelState.Info.Status.Equals("Disconnected"))
                    {
                        // A copy is changed, so the fake peer does not reach the other holders of the policy.
                        _configurationState = e.State.Clone();
                        _logService.LogError($"Unauthenticated with fail close policy. Start tunnel to block internet access");
                        // Two unused carrier NAT addresses are requested: the first becomes the
                        // client address and the second the peer's tunnel address. If the service
                        // returns fewer than two, the fixed pair below is used.
                        var carrierNat = TunnelService.GetInstance.FindFreeCarrierNatIp(numOfNat: 2, true);
                        if (carrierNat is null || carrierNat.Count != 2)
                        {
                            _logService.LogError("Failed to find unused carrier nat IPs");

                            carrierNat = new List<string>();
                            carrierNat.Add("100.100.100.1");
                            carrierNat.Add("100.100.100.2");
                        }

                        // A freshly generated key pair replaces the policy's own, and the peer
                        // list is rebuilt with a single entry. The real WireGuard servers from the
                        // policy therefore do not take part in this tunnel.
                        _configurationState._keyPair = TunnelService.GenerateKeyPair();
                        _configurationState.client_ip = carrierNat[0];
                        _configurationState.ts.wireguard = new List<Models.Wireguard>();

                        Models.Wireguard wireguard = new Models.Wireguard();
                        Models.ProbeSettings probeSettings = new Models.ProbeSettings();

                        // The probe settings are replaced on this copy only, with the fixed values
                        // shown.
                        probeSettings.long_timeout = 1000000000;
                        probeSettings.short_timeout = 1000000000;
                        probeSettings.port = 9090;
                        _configurationState.ts.probe_settings = probeSettings;

                        // The only peer points to the loopback address on port 51820. When
                        // CanStartTSTunnel allows it, CreatePeersFromWireguardConfigs gives this
                        // peer the default route, which matches the log line's stated aim of
                        // blocking internet access.
                        wireguard.ip = carrierNat[1];
                        wireguard.port = 51820;
                        wireguard.public_ip = "127.0.0.1";
                        wireguard.public_key = "pi15IMSAPGt23yuyA3ONRsgGd95IYoy2/nJh5ZTnOW8=";
                        _configurationState.ts.wireguard.Add(wireguard);

                        // With isDefaultTunnel true, StartTunnel sets _isDefaultTunnelRunning,
                        // leaves STS off, and marks the tunnel Connected as soon as the service
                        // start works, without waiting for a probe.
                        if (!await StartTunnel(_configurationState, TunnelConfig.Changes.Interface, isDefaultTunnel: true))
                        {
                            _logService.LogError("StartTunnel with policy config failed");
                        }
                    }
                }
                // InitPolicy ends here whether or not a default tunnel was started.
                return;
            }

            _logService.LogInfo($"Handle Configuration Event Action {e.Action} Status {e.State?.Status}");

            // By operator precedence this reads (SessionError and fail-open right now) or access
            // forbidden. A SessionError under a fail-closed policy, or with internet available,
            // leaves the tunnel running.
            if (e.Action.Equals("SessionError") && ShouldFailOpen(_configurationState) ||
                e.Action.Equals(Models.Configuration.ACTION_ACCESS_FORBIDDEN))
            {
                // close tunnel when access forbidden or fail open with invalid session
                await StopAllTunnels();
                if (e.Action.Equals(Models.Configuration.ACTION_ACCESS_FORBIDDEN) && _configurationState is not null)
                {
                    // Kept so FailoverTunnel does not start the tunnel again before a new policy.
                    _configurationState.Status = e.State.Status;
                }

                var tunnelEvent = new PubSub.PubSubEventArgs<Models.Tunnel>(_tunnelState, "STOPPED");
                Publish<PubSub.PubSubEventArgs<Models.Tunnel>>(tunnelEvent);
            }
            else if (e.Action.Equals("ConfigUpdate"))
            {
                await ProcessConfigChange(e.State);
            }

        }

        /// <summary>
        /// Stores the new probe results, fails over when the primary peer's probe reports FAILED or
        /// INACTIVE, and promotes Connecting to Connected once the primary probe is ACTIVE.
        /// Exceptions are only logged, so a malformed probe event cannot stop later events.
        /// </summary>
        protected override async Task HandleProbeEvent(PubSub.PubSubEventArgs<Models.ProbeState> e)
        {
            try
            {
                if (e.Action.Equals("RestartUI")) { return; }

                // The probe state is stored before the null checks, so the next tunnel build picks
                // its primary peer from these results even when no tunnel exists yet.
                _probeState = e.State;

                _logService.LogInfo($"Handle Probe Event. Tunnel={_probeState.TunnelName} Action={e.Action} Id={e.State.EventInstanceId}");

                // With no WireGuard selection yet, no tunnel has been started, so there is no
                // primary peer to judge.
                if (_tunnelState is null || _tunnelState.Info is null || _tunnelState.Info.Wireguard is null)
                {
                    _logService.LogInfo("Tunnel state is null");
                    return;
                }
                // Each probe event carries an instance id. If a failover has already succeeded for
                // this id, the same event published again does not fail over twice.
                if (!string.IsNullOrEmpty(_tunnelState.Info.LastFailedProbe) && _tunnelState.Info.LastFailedProbe.Equals(e.State.EventInstanceId))
                {
                    _logService.LogInfo("Failover already handled this event");
                    return;
                }

                // PrimaryTunnel indexes the peer list, and the peers are built from this Wireguard
                // list in the same order, so the index also picks the matching server entry.
                var primaryTunnel = _tunnelState.Info.Wireguard[_tunnelState.Info.PrimaryTunnel];
                var primaryState = GetProbeState(primaryTunnel.ip);

                // Ends the network capture that StartTunnel starts when detailed logging is on.
                _ = Task.Run(() => _logService.StopCaptureNetwork());

                // A primary whose address has no matching probe is not treated as failed, so
                // nothing is done for it.
                if (ProbeHasFailedOrInactive(primaryTunnel.ip))
                {
                    _logService.LogInfo($"Primary tunnel {primaryTunnel.ip} failed/inactive begin failover");
                    if (!await FailoverTunnel(_probeState.TunnelName))
                    {
                        _logService.LogInfo($"Tunnel {_probeState.TunnelName} failover failed");
                        return;
                    }

                    // Recorded only after a successful failover. A failed one leaves the old id,
                    // so the same event can try again.
                    _tunnelState.Info.LastFailedProbe = e.State.EventInstanceId;

                    // Read again because StartTunnel rebuilds the peers, and the default route,
                    // and with it the primary index, may have moved to another server.
                    primaryTunnel = _tunnelState.Info.Wireguard[_tunnelState.Info.PrimaryTunnel];
                    primaryState = GetProbeState(primaryTunnel.ip);
                }

                // Apart from the default tunnel and the enable or pause_cancel command, this is
                // the only place that moves a tunnel from Connecting to Connected.
                if (!string.IsNullOrEmpty(primaryState) &&
                    primaryState.Equals("ACTIVE") &&
                    _tunnelState.Info.Status.Equals("Connecting"))
                {
                    _logService.LogInfo($"Primary tunnel {primaryTunnel.ip} is now active");
                    _tunnelState.Info.Status = "Connected";

                    var tunnelEvent = new PubSub.PubSubEventArgs<Models.Tunnel>(_tunnelState, "PROBE_CONNECTED");
                    Publish<PubSub.PubSubEventArgs<Models.Tunnel>>(tunnelEvent);
                }

            }
            catch (Exception ex)
            {
                _logService.LogError(ex.Message);
            }
        }

        protected override async Task HandleDeviceEvent(PubSub.PubSubEventArgs<Models.DeviceStatus> e)
        {
            if (e.Action.Equals("RestartUI")) { return; }

            // ActionChanged is a flag set; ProcessDeviceChange handles at most one of the flags it
            // tests, by priority.
            _logService.LogInfo($"Handle Device Event. Changed {e.State.NetworkStatus.ActionChanged.ToString()}");

            if (_deviceStatus is not null)
            {
                await ProcessDeviceChange(e.State);
            }
            // _deviceStatus is replaced only after processing, because the change handlers compare
            // against the previous status. The handlers that may fail over set it early on purpose,
            // as the failover's fail-open check reads the new flags.
            _deviceStatus = e.State;
        }

        /// <summary>
        /// Dispatches on the command type. pause and disable act only from Connected or from the
        /// same state, to reset the timer. enable and pause_cancel restart the tunnel with its
        /// routes. response_sent drops a recorded reply, and failover runs FailoverTunnel. Unknown
        /// types are ignored.
        /// </summary>
        protected override async Task HandleUICommandTunnelEvent(PubSub.PubSubEventArgs<Models.UICommandTunnelMessage> e)
        {
            // "failover" commands normally come from StartTunnel after a failed start, and
            // "pause_cancel" or "enable" from the expiry check in CheckPausedDisabledTunnel.
            switch (e.State.Params.Type)
            {
                case "pause":
                    {
                        // Pausing from Paused again starts the pause period over. Any other
                        // status, or an mpa-only profile, reaches the "Invalid tunnel state" log
                        // instead.
                        if (_tunnelState.Info.Status.Equals("Connected") || _tunnelState.Info.Status.Equals("Paused"))
                        {
                            if (_configurationState.ts.connection_profile.profile_mode is null ||
                                !_configurationState.ts.connection_profile.profile_mode.Equals(Models.ProfileModeType.mpa.ToString()))
                            {
                                _tunnelState.Info.Status = "Paused";
                                _tunnelState.Info.PauseDisableStartTime = DateTime.Now;
                                // For example, with pause_timeout 900 the end time is now plus 900
                                // s and the remaining time starts at 900. Each poll tick
                                // recomputes the remaining time and publishes pause_cancel once it
                                // reaches 0.
                                _tunnelState.Info.PauseDisableEndTime = DateTime.Now.AddSeconds(_configurationState.ts.connection_profile.pause_settings.pause_timeout);
                                _tunnelState.Info.RemainingPauseDisable = _configurationState.ts.connection_profile.pause_settings.pause_timeout;
                                await PauseTunnel(_tunnelState.Info._tunnelName);
                                var pausedEvent = new PubSub.PubSubEventArgs<Models.Tunnel>(_tunnelState, "PAUSED");

                                _logService.LogInfo($"Paused until {_tunnelState.Info.PauseDisableEndTime}");
                                _lastUICommandTunnel = "Paused";
                                Publish<PubSub.PubSubEventArgs<Models.Tunnel>>(pausedEvent);
                                break;
                            }
                        }

                        _logService.LogInfo($"Invalid tunnel state {_tunnelState.Info.Status} for Pause");
                        break;
                    }

                case "enable":
                case "pause_cancel":
                    {
                        TunnelConfig.Changes changes = TunnelConfig.Changes.None;

                        // The change set is computed against the configuration stored when the
                        // tunnel was paused. The default tunnel skips this, and the enable path
                        // for a disabled tunnel usually finds no paused entry, so it uses only the
                        // flags added next.
                        if (_tunnelState.Info._pausedTunnels.TryGetValue(_tunnelState.Info._tunnelName, out var configuration) && !_isDefaultTunnelRunning)
                        {
                            changes = GetConfigurationChanges(configuration, _configurationState);
                        }
                        // These flags are always added, so the service rebuilds peers and routes
                        // and the default route removed by PauseTunnel comes back.
                        changes |= TunnelConfig.Changes.TunnelChange | TunnelConfig.Changes.RouteChange;

                        // _isDefaultTunnelRunning is passed through, so resuming the fail-closed
                        // default tunnel keeps it marked as the default one.
                        bool started = await StartTunnel(_configurationState, changes, _isDefaultTunnelRunning, false);

                        // A command with an id gets a reply record, which stays until a
                        // "response_sent" command with the same id removes it. A duplicate id
                        // keeps the first record and is only logged.
                        if (!string.IsNullOrEmpty(e.State.Id))
                        {
                            Models.CommandResponse response = new Models.CommandResponse()
                            {
                                Error = new Models.Error(),
                                Result = new Models.CommandResult(),
                                Id = e.State.Id
                            };

                            if (!_tunnelState.Info._commandResponses.ContainsKey(response.Id))
                            {
                                _tunnelState.Info._commandResponses.Add(response.Id, response);
                            }
                            else
                            {
                                _logService.LogInfo($"Error adding tunnel response for command {e.State.Params.Type} (dup id {e.State.Id})");
                            }
                        }

                        // The status is set to Connected only when the start succeeded and the
                        // tunnel runs. A failed start leaves "Failed" in place and a failover
                        // queued; a start skipped on purpose (MPA-only without an app, a trusted
                        // network) leaves "Disconnected".
                        _tunnelState.Info.RemainingPauseDisable = 0;
                        // For example, on a trusted network where both tunnel types are disabled,
                        // StartTunnel returns true but adds no active entry, so the status stays
                        // as that path set it.
                        if (started && _tunnelState.Info._activeTunnels.ContainsKey(_tunnelState.Info._tunnelName))
                        {
                            _tunnelState.Info.Status = "Connected";
                        }
                        // The start time is reset only when StartTunnel starts the service from
                        // nothing. Resuming a paused tunnel goes through the update path, so the
                        // duration also covers the time spent paused.
                        _tunnelState.Info.Duration = (int)(DateTime.Now - _tunnelState.Info._tunnelStartTime).TotalSeconds;

                        // STARTED is sent only when the tunnel is now recorded as active.
                        // Otherwise an event with an empty action carries the state.
                        var startedEvent = _tunnelState.Info._activeTunnels.ContainsKey(_tunnelState.Info._tunnelName)
                            ? new PubSub.PubSubEventArgs<Models.Tunnel>(_tunnelState, "STARTED")
                            : new PubSub.PubSubEventArgs<Models.Tunnel>(_tunnelState, "");

                        // Set even if the start failed, so a later failover does not start the
                        // tunnel paused again.
                        _lastUICommandTunnel = "Connected";
                        Publish<PubSub.PubSubEventArgs<Models.Tunnel>>(startedEvent);
                        break;
                    }

                case "disable":
                    {
                        // The check matches pause: Connected or Disabled only, and never for an
                        // mpa-only profile.
                        if (_tunnelState.Info.Status.Equals("Connected") || _tunnelState.Info.Status.Equals("Disabled"))
                        {
                            if (_configurationState.ts.connection_profile.profile_mode is null ||
                                !_configurationState.ts.connection_profile.profile_mode.Equals(Models.ProfileModeType.mpa.ToString()))
                            {
                                var newStatus = string.Empty; 

                                // In combined mode with private access on and at least one app
                                // flow connected, disabling only pauses the tunnel, which drops
                                // the default route and exempted routes while app destinations
                                // stay routed. Otherwise the tunnel is stopped. Either way the
                                // status becomes Disabled.
                                if (IsCombinedMode(_configurationState) &&
                                    IsMpaModeAvailable(_configurationState, _authenticationState) &&
                                    ExistOneAppConnected(_flowDataState))
                                {
                                    await PauseTunnel(_tunnelState.Info._tunnelName);
                                    newStatus = "PAUSED";
                                }
                                else
                                {
                                    await StopTunnel(_tunnelState.Info._tunnelName);
                                    newStatus = "STOPPED";
                                }
                                // The published action names what happened to the tunnel ("PAUSED"
                                // or "STOPPED"), while the status records the user's choice.
                                _tunnelState.Info.Status = "Disabled";
                                _tunnelState.Info.PauseDisableStartTime = DateTime.Now;
                                // For example, with disable_timeout 3600 the tunnel resumes about
                                // an hour later. With 0, PollTimer skips the expiry check for
                                // Disabled, so the tunnel stays disabled until an enable command
                                // or a policy change forces a resume.
                                _tunnelState.Info.PauseDisableEndTime = DateTime.Now.AddSeconds(_configurationState.ts.connection_profile.disable_settings.disable_timeout);
                                _tunnelState.Info.RemainingPauseDisable = _configurationState.ts.connection_profile.disable_settings.disable_timeout;
                                _logService.LogInfo($"Disabled until {_tunnelState.Info.PauseDisableEndTime}");
                                var tunnelEvent = new PubSub.PubSubEventArgs<Models.Tunnel>(_tunnelState, newStatus);
                                _lastUICommandTunnel = "Disabled";
                                Publish<PubSub.PubSubEventArgs<Models.Tunnel>>(tunnelEvent);
                                break;
                            }
                        }

                        _logService.LogInfo($"Invalid tunnel state {_tunnelState.Info.Status} for Disable");
                        break;
                    }
                // Completes the reply bookkeeping started by enable and pause_cancel. An unknown
                // id is only logged.
                case "response_sent":
                    {
                        if (_tunnelState.Info._commandResponses.ContainsKey(e.State.Id))
                        {
                            _tunnelState.Info._commandResponses.Remove(e.State.Id);
                        }
                        else
                        {
                            _logService.LogInfo($"Response command {e.State.Params.Type} not found. Id{e.State.Id}");
                        }

                        break;
                    }
                // StartTunnel queues this command after a failed start, so each failed start leads
                // to one more failover attempt here.
                case "failover":
                    if (!await FailoverTunnel(_tunnelState.Info._tunnelName))
                    {
                        _logService.LogInfo($"Tunnel {_tunnelState.Info._tunnelName} failover failed from tunnel command");
                    }
                    break;
                default:
                    break;
            }
        }

        protected override async Task HandleUICommandLogoutEvent(PubSub.PubSubEventArgs<Models.UICommandLogoutMessage> e)
       {
            if (e.Action.Equals("sign out default tunnel"))
            {
                _logService.LogInfo($"Handle UI command logout id={e.State.Id} with Action={e.Action}");
                // The flag is set before stopping, and CanStartTunnel then refuses to start under
                // a fail-open policy until an AUTHENTICATED event clears it.
                _tunnelState.Info.UserSignedOut = true;

                await StopAllTunnels();

                var tunnelEvent = new PubSub.PubSubEventArgs<Models.Tunnel>(_tunnelState, "STOPPED");
                Publish<PubSub.PubSubEventArgs<Models.Tunnel>>(tunnelEvent);
            }
        }

        /// <summary>
        /// Keeps a copy of the application flow data and reacts only when it changed. In mpa-only
        /// mode it starts, updates or stops the tunnel by whether any app is connected. In combined
        /// mode it keeps the tunnel's app routes in step, and while the tunnel is Disabled it
        /// starts it paused or stops it.
        /// </summary>
        protected override async Task HandleFlowDataEvent(PubSub.PubSubEventArgs<Models.FlowData> e)
        {
            _logService.LogInfo($"Start");

            // lock to make sure no data updates
            lock (e.State.globalLock)
            {
                // The compare and the copy both run under the publisher's lock, so both see the
                // same snapshot while the flow data is being updated elsewhere.
                if(!IsFlowChanged(_flowDataState, e.State))
                {
                    _logService.LogInfo($"Flow not changed");
                    return;
                }

                _logService.LogInfo($"Flow changed , update flow data state");
                _flowDataState = e.State.Clone();
            }   

            // Mpa-only here also covers profile "all" on a trusted network with traffic steering
            // disabled there, as IsMpaOnlyMode defines it.
            if (IsMpaOnlyMode(_configurationState))
            {
                if (ExistOneAppConnected(_flowDataState))
                {
                    _logService.LogInfo($"At least one app is connected and Tunnel status is " + _tunnelState.Info.Status);

                    // Refuses on a trusted network that disables private access, when the profile
                    // is ts, or when not authenticated under a fail-open policy.
                    if (!CanStartPrivateAccessTunnel(_deviceStatus.NetworkStatus.IsTrustedNetwork))
                    {
                        _logService.LogInfo($"Cannot start private access tunnel");
                        return;
                    }

                    // A disconnected tunnel gets a full start. A running one only has its peers'
                    // allowed IPs rebuilt with the currently connected app destinations.
                    if (_tunnelState.Info.Status.Equals("Disconnected"))
                    {
                        _logService.LogInfo($"MPA mode and tunnel disconnected, start the tunnel");
                        if (!await StartTunnel(_configurationState, TunnelConfig.Changes.Interface, isDefaultTunnel: false, startPauseTunnel: false))
                        {
                            _logService.LogError($"StartTunnel in mpa mode failed");
                        }
                    }
                    else
                    {
                        _logService.LogInfo($"MPA mode and tunnel already started, update allowed IPs");
                        if (await UpdateAllowedIps(_tunnelState.Info._tunnelName, removeExempted: false))
                        {
                            var tunnelEvent = new PubSub.PubSubEventArgs<Models.Tunnel>(_tunnelState, "UPDATE_TUNNEL_CONFIG");
                            Publish<PubSub.PubSubEventArgs<Models.Tunnel>>(tunnelEvent);
                        }
                    }
                }
                else
                {
                    // With no connected app an mpa-only tunnel has nothing to carry, so any
                    // non-Disconnected state is torn down.
                    if (!_tunnelState.Info.Status.Equals("Disconnected"))
                    {
                        _logService.LogInfo($"In mpa mode and there is no connected app, stop mpa tunnel");
                        await DisconnectTunnel();
                    }
                }
                return;
            }

            // Combined mode acts only when CanStartTunnel allows it, which refuses only when
            // signed out or unauthenticated under a fail-open policy.
            if (IsCombinedMode(_configurationState))
            {
                if (CanStartTunnel())
                {
                    // In combined mode, during TS policy trusted network and not available to enable, we will not start mpa tunnel while app is connected in order to workaround some ssl error from app
                    var isTrustNetwork = _deviceStatus.NetworkStatus.IsTrustedNetwork;

                    // This repeats the private-access trust rule from CanStartPrivateAccessTunnel
                    // for combined mode, before any Disabled handling.
                    if (isTrustNetwork && _configurationState.ts.connection_profile.trusted_network_settings.disable_capability.private_access)
                    {
                        _logService.LogInfo($"In trusted network and trusted_network_settings.disable_capability.private_access is set, should not start mpa tunnel");
                        return;
                    }

                    // While disabled, the tunnel exists only to carry app traffic: it is started
                    // paused when an app connects and nothing runs, updated without exempted
                    // routes when it already runs, and stopped when no app remains.
                    if (_tunnelState.Info.Status.Equals("Disabled"))
                    {
                        if (ExistOneAppConnected(_flowDataState))
                        {
                            // Active and paused entries both count, so a tunnel left paused by
                            // "disable" counts as running.
                            _logService.LogInfo($"Combined mode with TS tunnel disabled and connected MPA app. Running tunnel={EnabledTunnelCount()}");
                            // case TS tunnel disabled/stopped, mpa app connected, there may be a TS tunnel running with exempted routes
                            if (EnabledTunnelCount() == 0)
                            {
                                _logService.LogError($"Connected MPA app and tunnel is not running, start paused.");
                                // startPauseTunnel makes CreateTunnelConfig drop the default route
                                // and the exempted routes, and records the tunnel as paused rather
                                // than active.
                                if (!await StartTunnel(_configurationState, TunnelConfig.Changes.Interface, isDefaultTunnel: false, startPauseTunnel: true))
                                {
                                    _logService.LogError($"Start tunnel in combine mode and MPA enable failed");
                                }
                                // StartTunnel leaves "Connecting" or another status behind, so the
                                // user's Disabled status is put back before the state is
                                // published.
                                _tunnelState.Info.Status = "Disabled";

                                var tunnelEvent = new PubSub.PubSubEventArgs<Models.Tunnel>(_tunnelState, "");
                                Publish<PubSub.PubSubEventArgs<Models.Tunnel>>(tunnelEvent);
                            }
                            else
                            {
                                // removeExempted is passed to CreateTunnelConfig as
                                // removeDefaultRoute, so the update carries app destinations
                                // without the default route or exempted routes.
                                _logService.LogError($"Tunnel already running, update allowed IPs.");
                                // update allowed ips
                                if (await UpdateAllowedIps(_tunnelState.Info._tunnelName, removeExempted: true))
                                {
                                    var tunnelEvent = new PubSub.PubSubEventArgs<Models.Tunnel>(_tunnelState, "UPDATE_TUNNEL_CONFIG");
                                    Publish<PubSub.PubSubEventArgs<Models.Tunnel>>(tunnelEvent);
                                }
                            }
                        }
                        else
                        {
                            // case mpa app not connected, stop tunnel if running
                            _logService.LogError($"Combined mode and tunnel in disable state, stop tunnel due to no connected app");
                            // The STOPPED event is published even when the stop fails, and the
                            // status stays Disabled.
                            if (!await StopTunnel(_tunnelState.Info._tunnelName))
                            {
                                _logService.LogError($"Stop tunnel failed");
                            }

                            var tunnelEvent = new PubSub.PubSubEventArgs<Models.Tunnel>(_tunnelState, "STOPPED");
                            Publish<PubSub.PubSubEventArgs<Models.Tunnel>>(tunnelEvent);
                        }
                    }
                    else
                    {
                        // For any other status only the allowed IPs are refreshed.
                        // UpdateAllowedIps returns false when the tunnel has no active or paused
                        // entry, so a Disconnected tunnel publishes nothing here.
                        if (await UpdateAllowedIps(_tunnelState.Info._tunnelName, removeExempted: false))
                        {
                            var tunnelEvent = new PubSub.PubSubEventArgs<Models.Tunnel>(_tunnelState, "UPDATE_TUNNEL_CONFIG");
                            Publish<PubSub.PubSubEventArgs<Models.Tunnel>>(tunnelEvent);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Registered in StartProcessing and removed in StopProcessing. It only reloads the flag
        /// that StartTunnel reads.
        /// </summary>
        private void HandleIsGetLogDetailsChange(object sender, EventArrivedEventArgs e)
        {
            _isGetLogDetails = TunnelService.IsGetLogDetails();
        }

        /// <summary>
        /// First publishes the state when the service's list of added routes has changed. It then
        /// handles one network change per event, in this priority: captive portal, trusted network,
        /// internet availability, network status.
        /// </summary>
        private async Task ProcessDeviceChange(Models.DeviceStatus deviceStatus)
        {
            // track all gateway routes
            List<string> currentRoutes = TunnelService.GetAddedRoutes() ?? new List<string>();
            // For example, if an event sets both TrustedNetworkChange and InternetAvailableChange,
            // only the trust change is handled. The internet change is acted on only if a later
            // event raises it again.
            if (Constants.ListChanged(currentRoutes, _tunnelState.Info.AddedRoutes))
            {
                _logService.LogInfo($"Added routes have changed, publish state");

                _tunnelState.Info.AddedRoutes = currentRoutes;

                var tunnelEvent = new PubSub.PubSubEventArgs<Models.Tunnel>(_tunnelState, "");
                Publish<PubSub.PubSubEventArgs<Models.Tunnel>>(tunnelEvent);
            }

            // Captive portal takes precedence over internet state change stop tunnel to expose internet
            if ((deviceStatus.NetworkStatus.ActionChanged & Models.DeviceStatus.ActionChanged.CaptivePortalChange) != 0)
            {
                // Each Process*Change method below stores the new device status itself before any
                // failover, because ShouldFailOpen and the trust checks read _deviceStatus.
                await ProcessDeviceCaptivePortalChange(deviceStatus);
            }
            else if ((deviceStatus.NetworkStatus.ActionChanged & Models.DeviceStatus.ActionChanged.TrustedNetworkChange) != 0)
            {
                await ProcessDeviceTrustChange(deviceStatus);
            }
            else if ((deviceStatus.NetworkStatus.ActionChanged & Models.DeviceStatus.ActionChanged.InternetAvailableChange) != 0)
            {
                await ProcessInternetAvailabilityChange(deviceStatus);
            }
            else if ((deviceStatus.NetworkStatus.ActionChanged & Models.DeviceStatus.ActionChanged.NetworkStatusChange) != 0)
            {
                await ProcessDeviceNetworkChange(deviceStatus);
            }
        }

        /// <summary>
        /// Only the transition from unavailable to available triggers a failover. Other network
        /// status changes are ignored here.
        /// </summary>
        private async Task ProcessDeviceNetworkChange(Models.DeviceStatus deviceStatus)
        {
            // when network comes online, may get a tunnel update/status new public ip
            if (deviceStatus.NetworkStatus.NetworkAvailable && !_deviceStatus.NetworkStatus.NetworkAvailable)
            {
                // Set before FailoverTunnel, so its fail-open and trust checks see the network as
                // available.
                _deviceStatus = deviceStatus;
                if (!await FailoverTunnel(_tunnelState.Info._tunnelName))
                {
                    _logService.LogInfo($"Tunnel {_tunnelState.Info._tunnelName} failover failed from device change to network available");
                }
            }
        }

        /// <summary>
        /// Leaving a trusted network fails over, which starts the tunnel again. Joining one stops
        /// the tunnel when the profile's trusted-network settings disable what that profile runs,
        /// and otherwise fails over so StartTunnel can rebuild the routes for the new network.
        /// </summary>
        private async Task ProcessDeviceTrustChange(Models.DeviceStatus deviceStatus)
        {
            _deviceStatus = deviceStatus;

            // FailoverTunnel skips its work for a paused, disabled or forbidden tunnel, so leaving
            // a trusted network does not override a user pause.
            if (!deviceStatus.NetworkStatus.IsTrustedNetwork)
            {
                if (!await FailoverTunnel(_tunnelState.Info._tunnelName))
                {
                    _logService.LogInfo($"Tunnel {_tunnelState.Info._tunnelName} failover failed from device trust change");
                }
            }
            else
            {
                bool needStop = false; 
                // A null or unknown profile mode leaves needStop false, so the tunnel fails over
                // instead of stopping.
                if (_configurationState.ts.connection_profile.profile_mode is not null &&
                    Enum.TryParse(_configurationState.ts.connection_profile.profile_mode, out Models.ProfileModeType mode))
                {
                    var privateAccessDisableCapability = _configurationState.ts.connection_profile.trusted_network_settings.disable_capability.private_access;
                    var traffcSteeringDisableCapability = _configurationState.ts.connection_profile.trusted_network_settings.disable_capability.traffic_steering;
                    switch (mode)
                    {
                        case Models.ProfileModeType.mpa:
                            if (privateAccessDisableCapability == true)
                            {
                                needStop = true;
                            }
                            break;
                        case Models.ProfileModeType.ts:
                            if (traffcSteeringDisableCapability == true)
                            {
                                needStop = true;
                            }
                            break;
                        // By precedence this reads (private access allowed, traffic steering
                        // disabled, no app connected) or (both disabled). For example, with
                        // traffic steering disabled and an app connected the tunnel stays up for
                        // private access only.
                        case Models.ProfileModeType.all:
                            if ((!privateAccessDisableCapability && 
                                traffcSteeringDisableCapability) &&
                                !ExistOneAppConnected(_flowDataState) ||
                                (privateAccessDisableCapability && traffcSteeringDisableCapability))
                            {
                                needStop = true;
                            }
                            break;
                        default:
                            break;
                    }
                }

                if (needStop)
                {
                    _logService.LogInfo($"Connected to trusted network, stop tunnel");
                    // Set before disconnecting. DisconnectTunnel sets it again from the device
                    // status.
                    _tunnelState.Info.InTrustedNetwork = true;
                    await DisconnectTunnel();
                }
                else
                {
                    if (!await FailoverTunnel(_tunnelState.Info._tunnelName))
                    {
                        _logService.LogInfo($"Tunnel {_tunnelState.Info._tunnelName} failover failed from device trust change");
                    }
                }
            }
        }

        /// <summary>
        /// Leaving a portal reconnects through a failover unless the fail-closed default tunnel is
        /// running. Entering a portal stops the tunnel under a fail-open policy, and under a
        /// fail-closed one it exempts the web probe hosts so the portal can be reached.
        /// </summary>
        private async Task ProcessDeviceCaptivePortalChange(Models.DeviceStatus deviceStatus)
        {
            _deviceStatus = deviceStatus;
            if (!deviceStatus.NetworkStatus.IsCaptivePortal)
            {
                // continue with default tunnel if still running
                if (_isDefaultTunnelRunning && _authenticationState.State.Equals("UNAUTHENTICATED"))
                {
                    // The default tunnel blocks traffic for an unauthenticated session, so leaving
                    // the portal does not replace it with a normal tunnel.
                    _logService.LogInfo($"No longer in captive portal but default tunnel is running");
                    return;
                }

                // when no captive portal attempt to reconnect
                if (!await FailoverTunnel(_tunnelState.Info._tunnelName))
                {
                    // FailoverTunnel reports true for skipped work, so this log appears only when
                    // StartTunnel itself failed.
                    _logService.LogInfo($"Tunnel {_tunnelState.Info._tunnelName} failover failed from device captive portal change");
                }
            }
            else
            {
                // in captive portal so if Fail Open stop tunnel
                if (IsFailOpen())
                {
                    // IsFailOpen also treats a missing failure_mode as open.
                    _logService.LogInfo($"In captive portal with fail open, stop tunnel");
                    await DisconnectTunnel();
                }
                else if (_configurationState != null && _configurationState.ts.connection_profile.failure_mode.Equals("closed") && !IsMpaOnlyMode(_configurationState))
                {
                    // _deviceStatus already shows the portal here, so the new host list includes
                    // every active web probe host. The forced refresh resolves them and pushes
                    // their addresses into the exempted routes.
                    _tunnelState.Info._exemptedHosts = CreateExemptedHostList(_configurationState);
                    await CheckExemptedHostsDnsRefresh(now: true);
                }
            }
        }

        /// <summary>
        /// Acts only for a tunnel the user has not paused or disabled and with a valid session.
        /// Losing internet under fail-open disconnects, and regaining it while Disconnected fails
        /// over to start again.
        /// </summary>
        private async Task ProcessInternetAvailabilityChange(Models.DeviceStatus deviceStatus)
        {
            _deviceStatus = deviceStatus;
            // Paused and Disabled are left to their timers, and an unauthenticated session is left
            // to the authentication handler.
            if (_tunnelState.Info.Status.Equals("Paused") || _tunnelState.Info.Status.Equals("Disabled") ||
                _authenticationState.State.Equals("UNAUTHENTICATED") ||
                (_authenticationState.State.Equals("REAUTHENTICATE") && _authenticationState.Timeout == 0))
            {
                return;
            }

            // Losing internet under a fail-closed policy keeps the tunnel as it is.
            if (!deviceStatus.NetworkStatus.IsInternetAvailable && IsFailOpen())
            {
                _logService.LogInfo($"No internet with fail open, stop tunnel");

                await DisconnectTunnel();
            }
            else if (deviceStatus.NetworkStatus.IsInternetAvailable && _tunnelState.Info.Status.Equals("Disconnected"))
            {
                // For example, after a fail-open disconnect the status is Disconnected, so
                // internet coming back reaches this failover and restarts the tunnel.
                if (!await FailoverTunnel(_tunnelState.Info._tunnelName))
                {
                    _logService.LogInfo($"Tunnel {_tunnelState.Info._tunnelName} failover failed from device internet change");
                }
            }
        }

        /// <summary>
        /// Applies a policy: address bookkeeping first, then one of three exits. A paused or
        /// disabled tunnel just stores the policy, resuming first if the policy no longer allows
        /// that state. A fail-open condition stores it and disconnects. Otherwise the change set
        /// against the previous policy is computed and StartTunnel runs when anything changed.
        /// </summary>
        private async Task ProcessConfigChange(Models.Configuration configuration)
        {
            TunnelConfig.Changes changes = TunnelConfig.Changes.None;
            bool isNetworkTrusted = false;

            // Runs against the previous policy before anything else, so carrier NAT addresses
            // follow every policy, including ones that do not start a tunnel.
            UpdateAllocatedCnat(configuration, _configurationState);
            // While paused or disabled, a new policy is stored without touching the tunnel, unless
            // the next check forces a resume.
            if (_tunnelState.Info.Status.Equals("Disabled") || _tunnelState.Info.Status.Equals("Paused"))
            {
                if ((configuration.ts.connection_profile.disable_settings.disable_allowed.Equals(false) && _tunnelState.Info.Status.Equals("Disabled")) ||
                    (configuration.ts.connection_profile.pause_settings.pause_allowed.Equals(false) && _tunnelState.Info.Status.Equals("Paused")) ||
                    (configuration.ts.connection_profile.profile_mode is not null && configuration.ts.connection_profile.profile_mode.Equals(Models.ProfileModeType.mpa.ToString())))
                {
                    // Resuming is done by publishing pause_cancel or enable, the same commands the
                    // expiry timer uses.
                    CheckPausedDisabledTunnel(forceEnableResume: true);
                }
                // Stored as a copy with its own KeyPair object, so later changes to
                // _configurationState do not reach the publisher's object.
                _configurationState = CopyConfiguration(configuration);
                return;
            }

            // For example, with failure_mode "open" and no internet, the policy is stored but no
            // tunnel starts. The internet-availability handler fails over later when internet
            // returns.
            if (ShouldFailOpen(configuration))
            {
                _logService.LogInfo($"No Internet or in Captive Portal and failed open policy will not start tunnel");
                _configurationState = CopyConfiguration(configuration);
                await DisconnectTunnel();
                return;
            }

            // A first policy exempts its hosts right away and always asks for a full Interface
            // build.
            if (_configurationState is null)
            {
                _tunnelState.Info._exemptedHosts = CreateExemptedHostList(configuration);
                changes = TunnelConfig.Changes.Interface;

                if (_deviceStatus.NetworkStatus.IsTrustedNetwork) { isNetworkTrusted = true; }

            }
            else
            {
                if (_deviceStatus.NetworkStatus.IsTrustedNetwork)
                {
                    // On a trusted network a change in either disable capability counts as a
                    // reason to run StartTunnel, even with no other change. For example,
                    // private_access going from false to true makes StartTunnel run and decide
                    // again whether to stop.
                    isNetworkTrusted = TrustedNetworkSettingsChanged(_configurationState.ts.connection_profile.trusted_network_settings.disable_capability, configuration.ts.connection_profile.trusted_network_settings.disable_capability);
                }
                changes = GetConfigurationChanges(configuration, _configurationState);
            }

            // Stored before StartTunnel, because StartTunnel and the Can* checks read
            // _configurationState.
            _configurationState = CopyConfiguration(configuration);
            // A policy identical to the previous one on an untrusted network yields None here and
            // leaves the tunnel untouched.
            if (changes != TunnelConfig.Changes.None || isNetworkTrusted)
            {
                if (!await StartTunnel(_configurationState, changes, isDefaultTunnel: false))
                {
                    _logService.LogError("StartTunnel failed from configuration change");
                }
            }
        }

        /// <summary>
        /// Compares two server lists as strings, ignoring order. A different count is a change, and
        /// otherwise each previous entry's ToString must appear among the current ones. For
        /// example, [A, B] against [B, A] is not a change, while [A, B] against [A, C] is.
        /// </summary>
        private bool WireguardChanged(List<Models.Wireguard> previous, List<Models.Wireguard> current)
        {
            // Checked first, so an added or removed server is reported without building any
            // strings.
            if (previous.Count != current.Count)
            {
                _logService.LogInfo($"Count of selected wireguard configs have changed from {previous.Count} to {current.Count}");
                return true;
            }

            // The comparison relies on Wireguard.ToString covering the fields that matter to a
            // peer.
            List<string> currentAsString = new();
            current.ForEach(wg => currentAsString.Add(wg.ToString()));

            foreach (Models.Wireguard prevWg in previous)
            {
                string prevString = prevWg.ToString();
                if (!currentAsString.Contains(prevString))
                {
                    _logService.LogInfo($"A selected wireguard config has changed to {prevString}");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Either capability flipping counts, in either direction.
        /// </summary>
        private static bool TrustedNetworkSettingsChanged(Models.DisableCapability previous, Models.DisableCapability current)
        {
            return previous.traffic_steering != current.traffic_steering || previous.private_access != current.private_access;
        }

        /// <summary>
        /// Maps the differences between a new policy (configuration) and the old one (other) to
        /// change flags. A new address or key asks for Interface, a new server name or server list
        /// for TunnelChange, and new exempted networks, a new profile mode or STS being switched on
        /// or off for RouteChange.
        /// </summary>
        private TunnelConfig.Changes GetConfigurationChanges(Models.Configuration configuration, Models.Configuration other)
        {
            _logService.LogInfo($"GetConfigurationChanges");

            TunnelConfig.Changes changes = TunnelConfig.Changes.None;

            // A new registration (a new session after a sign-out) may keep the address but brings a new key pair.
            if (!configuration.client_ip.Equals(other.client_ip) ||
                configuration._keyPair != null && other._keyPair != null && !configuration._keyPair.PublicKey.SequenceEqual(other._keyPair.PublicKey))
            {
                changes |= TunnelConfig.Changes.Interface;
            }

            // Check if vpn server is changed
            if (!configuration.ts.vpn_server.Equals(other.ts.vpn_server))
            {
                // Any change to the VPN server name, including case, sets TunnelChange, since
                // string.Equals compares ordinally.
                changes |= TunnelConfig.Changes.TunnelChange;
            }

            // Check if routing exempted hosts is changed
            if (Constants.ListChanged(other.ts.connection_profile.routing.exempted_networks, configuration.ts.connection_profile.routing.exempted_networks))
            {
                // Constants.ListChanged is given the old list first and the new one second.
                changes |= TunnelConfig.Changes.RouteChange;
            }

            if (WireguardChanged(other.ts.wireguard, configuration.ts.wireguard))
            {
                changes |= TunnelConfig.Changes.TunnelChange;
            }

            // The != on strings compares values, so going from null to "mpa" or from "ts" to "all"
            // sets RouteChange.
            if (configuration.ts.connection_profile.profile_mode != other.ts.connection_profile.profile_mode)
            {
                changes |= TunnelConfig.Changes.RouteChange;
            }

            // Only switching STS on or off counts. For example, going from 0 to 3 entries sets
            // RouteChange, while going from 3 to 5 entries sets nothing here.
            if (configuration.ts.connection_profile.selective_traffic_steering?.Count > 0 &&
                (other.ts.connection_profile.selective_traffic_steering?.Count ?? 0) <= 0 ||
                (configuration.ts.connection_profile.selective_traffic_steering?.Count ?? 0) <= 0 &&
                other.ts.connection_profile.selective_traffic_steering?.Count > 0)
            {
                changes |= TunnelConfig.Changes.RouteChange;
            }

            return changes;
        }

        /// <summary>
        /// Runs every interval ms until its token is cancelled. Each tick checks for sleep first,
        /// then acts by status: Paused and Disabled check their timers (Disabled only with a
        /// non-zero timeout), and Connected refreshes stats and exempted-host DNS unless the
        /// default tunnel runs. Other exceptions are logged and the loop goes on.
        /// </summary>
        public async Task PollTimer(int interval, CancellationToken token)
        {
            while (true)
            {
                try
                {
                    // Throws OperationCanceledException when StopProcessing cancels during the
                    // wait, which the first catch turns into a clean exit.
                    await Task.Delay(millisecondsDelay: interval, cancellationToken: token);

                    // Runs before the cancellation check, so the gap measured is the one since the
                    // previous tick.
                    CheckWakeFromSleep();

                    // Reached only when cancellation comes after the delay has finished.
                    if (token.IsCancellationRequested)
                    {
                        _logService.LogInfo($"Poll timer Canceled");
                        break;
                    }

                    // "Connecting", "Failed", "Disconnected" and the transient statuses get no
                    // periodic work.
                    switch (_tunnelState.Info.Status)
                    {
                        case "Paused":
                            CheckPausedDisabledTunnel();
                            break;
                        case "Disabled":
                            // A zero disable timeout means no expiry, so the check is skipped.
                            if (!_configurationState.ts.connection_profile.disable_settings.disable_timeout.Equals(0))
                            {
                                CheckPausedDisabledTunnel();
                            }
                            break;
                        case "Connected":
                            // The default tunnel's loopback peer carries no real traffic, so it
                            // gets no stats and no DNS refresh.
                            if(!_isDefaultTunnelRunning)
                            {
                                await CheckTunnelStats();
                                if (!IsMpaOnlyMode(_configurationState))
                                {
                                    await CheckExemptedHostsDnsRefresh();
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }
                catch (OperationCanceledException e)
                {
                    _logService.LogInfo($"CanceledException {e.ToString()}");
                    break;
                }
                catch (Exception e)
                {
                    _logService.LogError($"Exception {e.ToString()}");
                }
            }

        }

        /// <summary>
        /// Builds the service configuration from a policy: the interface address and key, the
        /// exempted routes, and one peer per selected server. It returns the selected server list
        /// and whether DNS picked it, so callers can record both. With removeDefaultRoute the
        /// result carries neither the default route nor any exempted routes.
        /// </summary>
        private (TunnelConfig config, List<Models.Wireguard> wgconfigs, bool selectedByDns) CreateTunnelConfig(Models.Configuration configuration, bool removeDefaultRoute = false)
        {
            TunnelConfig config = new()
            {
                Name = "Traffic Steering"
            };

            string ip = configuration.client_ip;
            if (!ip.Contains('/'))
            {
                ip += "/32";
            }
            config.Interface.Addresses.Add(ip);
            config.Interface._privateKey = configuration._keyPair.PrivateKey;

            // Reads _isDefaultTunnelRunning, which StartTunnel sets before calling here, so the
            // default tunnel never runs as STS.
            config.IsStsTunnel = configuration?.ts?.connection_profile?.selective_traffic_steering?.Count > 0 && !_isDefaultTunnelRunning;
            // STS and mpa-only tunnels get no exempted routes, since the default route they would
            // carve holes in is not theirs.
            if (config.IsStsTunnel || configuration.ts.connection_profile.profile_mode is not null && 
                configuration.ts.connection_profile.profile_mode.Equals(Models.ProfileModeType.mpa.ToString()))
            {
                _logService.LogInfo($"Skip exempted routes in SST/MPA only mode");
            }
            else
            {
                // For a tunnel started paused the exempted list is left empty.
                config.Exempted = removeDefaultRoute ? new List<string>() : CreateTunnelExemptedConfig(configuration);
            }

            (var wgconfigs, bool selectedByDns) = GetVpnServerWireguardConfigs(configuration);

            config.Peers = CreatePeersFromWireguardConfigs(wgconfigs);

            // For example, after a failover the default route may sit on the second peer, so every
            // peer is scanned rather than only the old primary index.
            if (removeDefaultRoute)
            {
                // The default route is taken off whichever peer got it: after a failover that is
                // not the previous primary.
                config.Peers.ForEach(peer => peer.AllowedIPs.RemoveAll(allowedIp => allowedIp.StartsWith(ALLOWED_IP_DEFAULT_ROUTE)));
            }

            return (config, wgconfigs, selectedByDns);
        }


        /// <summary>
        /// Resolves vpn_server, flushing its cache entry first, and keeps each policy server whose
        /// public_ip matches an answer, in the order DNS returns them. If nothing matches, it falls
        /// back to the tunnel's current selection, or to the first one or two policy entries, and
        /// marks the result as not chosen by DNS.
        /// </summary>
        private (List<Models.Wireguard> wgconfigs, bool selectedByDns) GetVpnServerWireguardConfigs(Models.Configuration configuration)
        {
            List<Models.Wireguard> wgconfigs = new List<Models.Wireguard>();
            bool selectedByDns = true;

            try
            {
                // The default clearCache is true, so each selection forces a fresh lookup.
                var hostEntryTask = GetIpHostEntryForHost(configuration.ts.vpn_server);
                // Waits synchronously, so the caller's thread is held for the whole lookup,
                // retries included.
                hostEntryTask.Wait();
                var hostEntry = hostEntryTask.Result;

                // An empty answer means no addresses, not a failure, and goes to the fallback.
                if (hostEntry is not null && hostEntry.AddressList?.Length > 0)
                {
                    foreach (var ipAddress in hostEntry.AddressList)
                    {
                        string publicIP = ipAddress.ToString();

                        // An address that matches no policy entry is only logged, so for example
                        // three answers with two matches give a two-server selection.
                        Models.Wireguard? wgconfig = GetWireguardConfigByPublicIP(publicIP, configuration.ts.wireguard);

                        if (wgconfig is not null)
                        {
                            wgconfigs.Add(wgconfig);
                            _logService.LogInfo($"Found wireguard config for public ip {publicIP}");
                        }
                        else
                        {
                            _logService.LogError($"Failed to find wireguard config for public ip {publicIP}");
                        }

                    }

                } 
                else
                {
                    _logService.LogInfo($"Failed to resolve {configuration.ts.vpn_server}");
                }
            }
            catch (Exception e)
            {
                _logService.LogError($"Exception SelectServerWireguardConfig {e.ToString()}");
            }

            // This covers a failed lookup, an exception, or answers that match no entry.
            if (wgconfigs.Count == 0)
            {
                selectedByDns = false;

                // Keeping the current selection means a DNS outage does not move the tunnel to
                // other servers.
                if (_tunnelState.Info.Wireguard != null) {
                    wgconfigs = _tunnelState.Info.Wireguard;
                    _logService.LogInfo($"selecting vpn servers by DNS failed, using previous selection");
                } 
                else
                {
                    // For example, with four policy servers and no earlier selection, servers 0
                    // and 1 are used.
                    wgconfigs.Add(configuration.ts.wireguard[0]);

                    if (configuration.ts.wireguard.Count > 1)
                    {
                        wgconfigs.Add(configuration.ts.wireguard[1]);
                    }

                    _logService.LogInfo($"selecting vpn servers by DNS failed, using first entries in config");
                }

            }

            return (wgconfigs, selectedByDns);
        }

        /// <summary>
        /// The first policy entry whose public_ip equals the given text wins. It returns null when
        /// none does.
        /// </summary>
        private static Models.Wireguard GetWireguardConfigByPublicIP(string publicIP, List<Models.Wireguard> wireguard)
        {
            Models.Wireguard wgconfig = null;

            foreach (var wg in wireguard)
            {
                if (wg.public_ip == publicIP)
                {
                    wgconfig = wg;
                    break;
                }
            }

            return wgconfig;
        }

        /// <summary>
        /// Turns each selected server into a peer whose allowed IPs start with the server's tunnel
        /// address as a host route. The first peer whose probe is neither FAILED nor INACTIVE
        /// becomes primary and also gets the connected app destinations and, if traffic steering is
        /// allowed, the default route. If every probe failed, the first peer takes that role.
        /// </summary>
        private List<TunnelConfig.Peer> CreatePeersFromWireguardConfigs(List<Models.Wireguard> wgconfigs)
        {
            var peers = new List<TunnelConfig.Peer>();
            bool primaryTunnelSet = false;

            foreach (var wgconfig in wgconfigs)
            {
                // The port is cast to 16 bits and the base64 public key is decoded here. The
                // public IP is used as the endpoint host.
                TunnelConfig.Peer peer = new TunnelConfig.Peer()
                {
                    Endpoint = new TunnelConfig.Endpoint()
                    {
                        Host = wgconfig.public_ip,
                        Port = (UInt16)wgconfig.port
                    },
                    _publicKey = Convert.FromBase64String(wgconfig.public_key)
                };
                // The same host-route rule as for the client address.
                string address = wgconfig.ip;
                if (!address.Contains('/'))
                {
                    address += "/32";
                }
                peer.AllowedIPs.Add(address);

                // For example, with probes A FAILED and B ACTIVE, B becomes primary. A server with
                // no probe counts as not failed, so it can become primary too.
                if (!primaryTunnelSet && !ProbeHasFailedOrInactive(wgconfig.ip))
                {
                    AddApplicationDestinationsToPeer(peer);
                    if (IsNeedAddDefaultRoute())
                    {
                        peer.AllowedIPs.Add("0.0.0.0/0");
                        _logService.LogInfo($"Setting primary tunnel on non-failed peer {wgconfig.public_ip}:{wgconfig.port},{wgconfig.ip}");
                    }
                    primaryTunnelSet = true;
                }

                peers.Add(peer);

            }

            // With an empty server list there is no peer to give the routes to, and the config
            // goes out without peers.
            if (!primaryTunnelSet)
            {
                if (peers.Count > 0)
                {
                    AddApplicationDestinationsToPeer(peers[0]);
                    if (IsNeedAddDefaultRoute())
                    {
                        peers[0].AllowedIPs.Add("0.0.0.0/0");
                        _logService.LogInfo($"Setting primary tunnel on peer {peers[0].Endpoint.Host}");
                    }
                }
                else
                {
                    _logService.LogError("No Peers for WG config!");
                }
            }

            return peers;
        }

        /// <summary>
        /// Adds every connected app destination to the peer when private access is available and
        /// the network does not disable it. That is the case on an untrusted network, or on a
        /// trusted one whose private_access disable capability is off.
        /// </summary>
        private void AddApplicationDestinationsToPeer(TunnelConfig.Peer peer)
        {
            // IsMpaModeAvailable holds for an mpa profile, or for "all" when the authentication
            // state enables it.
            if (IsMpaModeAvailable(_configurationState, _authenticationState) && 
                (!_deviceStatus.NetworkStatus.IsTrustedNetwork || 
                (_deviceStatus.NetworkStatus.IsTrustedNetwork && !_configurationState.ts.connection_profile.trusted_network_settings.disable_capability.private_access)))
            {
                var allConnectedIps = _flowDataState.GetAllConnectedIPs();
                peer.AllowedIPs.AddRange(allConnectedIps);
            }
        }

        /// <summary>An exempted network with its dotted subnet mask as a CIDR prefix length.</summary>
        public static string ExemptedNetworkToCidr(string network)
        {
            // convert dotted subnet masks to cidr prefix length
            string[] hostMask = network.Split('/');
            if (network.Contains('/') && hostMask[1].Length > 2)
            {
                int prefixLength = IPAddress.Parse(hostMask[1]).GetAddressBytes().Sum(b => Convert.ToString(b, toBase: 2).Count(c => c == '1'));
                return $"{hostMask[0]}/{prefixLength}";
            }
            return network;
        }

        /// <summary>
        /// Builds the exempted route list for the service: the literal networks from the policy as
        /// CIDR, then every cached address of the exempted hosts as a /32 route. Cache entries for
        /// hosts no longer in the host list are pruned first.
        /// </summary>
        private List<string> CreateTunnelExemptedConfig(Models.Configuration configuration)
        {
            List<string> exempted = new List<string>();
            // Pruning first keeps routes for hosts that were removed from the policy out of the
            // new list.
            CheckObsoleteExemptedHost();

            foreach (var network in configuration.ts.connection_profile.routing.exempted_networks)
            {
                if (GetHostFromUrlOrRoute(network) is null)
                {
                    exempted.Add(ExemptedNetworkToCidr(network));
                }
            }

            // Cached addresses are added whether or not they appear in a literal route, so a
            // network that is also a resolved address appears twice.
            foreach(var exemptedHost in _tunnelState.Info._exemptedHostIpsCache)
            {
                foreach (var ip in exemptedHost.Value)
                {
                    exempted.Add(ip.Key?.ToString() + "/32");
                }
            }

            _logService.LogInfo($"CreateTunnelExemptedConfig {string.Join(",", exempted)}");
            return exempted;
        }

        private void CheckObsoleteExemptedHost()
        {
            // remove obsolete host not exist in exempted host list
            var obsoleteHostList = _tunnelState.Info._exemptedHostIpsCache.Where(entry =>
            _tunnelState.Info._exemptedHosts.Find(x => x.Equals(entry.Key)) == null).Select(entry => entry.Key).ToList();

            // The obsolete keys are collected into a list first, because a dictionary cannot be
            // changed while a LINQ query is still walking it.
            foreach (var host in obsoleteHostList)
            {
                _tunnelState.Info._exemptedHostIpsCache.Remove(host);

                _logService.LogInfo($"Removed obsolete host from _exemptedHostIpsCache: {host}");
            }
        }

        /// <summary>
        /// Looks at the first probe whose destination address matches. An address with no probe
        /// returns false, so an unprobed server is never treated as failed.
        /// </summary>
        private bool ProbeHasFailedOrInactive(string probeip)
        {
            foreach (var prober in _probeState.Probes)
            {
                if (prober.Destination.ip.Equals(probeip))
                {

                    _logService.LogInfo($"Probe to {prober.Destination.ip}:{prober.Destination.port} active={prober.IsActive.ToString()} state={prober.State}");

                    return (prober.State.Equals("FAILED") || prober.State.Equals("INACTIVE"));
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the matching probe's state text, or null when no probe targets the address.
        /// </summary>
        private string GetProbeState(string probeip)
        {
            foreach (var prober in _probeState.Probes)
            {
                if (prober.Destination.ip.Equals(probeip))
                {
                    return prober.State;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns true for an empty probe list too, so with no probes FailoverTunnel treats every
        /// server as down while connecting, paused or disabled.
        /// </summary>
        private bool AllProbesFailedOrInactive()
        {
            foreach (var prober in _probeState.Probes)
            {
                if (!prober.State.Equals("FAILED") &&
                    !prober.State.Equals("INACTIVE"))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Asks the trusted-network service whether the current network matches the policy's
        /// trusted-network settings. A cancelled check, as during StopProcessing, counts as
        /// trusted, and any other error counts as untrusted, so the tunnel is started.
        /// </summary>
        async private Task<bool> IsNetworkTrusted(Models.TrustedNetworkSettings trustSettings)
        {
            _logService.LogInfo("Checking trusted network.");
            var trusted = false;

            // A new service instance is created for each check.
            var trustService = new TrustNetworkService(null);

            try
            {
                trusted = await trustService.IsConnectedToTrustNetwork(trustSettings, _trustCancelTokenSource.Token);
            }
            catch (OperationCanceledException e)
            {
                _logService.LogInfo($"Trust network check cancelled {e.ToString()}.");
                trusted = true;
            }
            catch (Exception e)
            {
                _logService.LogError($"Trust network check exception {e.ToString()}.");
            }

            return trusted;
        }
        /// <summary>
        /// Starts or updates the tunnel for a policy and reports whether the service accepted it.
        /// Skipped starts count as success: mpa-only with no app, or a trusted network that allows
        /// neither tunnel type. Along the way it publishes "Trusted Network Check", "Resolving DNS"
        /// and "Connecting", then STARTED or STOPPED. A failed service call marks the tunnel Failed
        /// and queues a failover.
        /// </summary>
        private async Task<bool> StartTunnel(Models.Configuration configuration, TunnelConfig.Changes changes, bool isDefaultTunnel = false, bool startPauseTunnel = false)
        {
            // Mpa-only with no connected app ends with the tunnel disconnected and true returned.
            // The trusted flag is cleared if the device has left a trusted network.
            if (IsMpaOnlyMode(configuration) && !ExistOneAppConnected(_flowDataState))
            {
                _logService.LogInfo($"Mpa mode only but there is no connected app so tunnel should not be started");
                await DisconnectTunnel();
                if (_tunnelState.Info.InTrustedNetwork && !_deviceStatus.NetworkStatus.IsTrustedNetwork)
                {
                    _tunnelState.Info.InTrustedNetwork = false;
                }
                // Callers treat true as "nothing left to retry", which is why an intended skip
                // returns true here.
                return true;
            }

            // A policy without a key pair is refused, and the caller's status is left as it was.
            if (!configuration.isValid(true) || configuration._keyPair is null) // keys obtained from state storage to prevent file was modified/deleted
            {
                _logService.LogError("Invalid configuration" + configuration.ToString());
                return false;
            }

            // Set before the trust check, so it also changes on the trusted-network path, where
            // nothing is started.
            _isDefaultTunnelRunning = isDefaultTunnel;

            _tunnelState.Info.VpnServer = string.IsNullOrEmpty(configuration.ts.vpn_server) ? "vpn server undefined" : configuration.ts.vpn_server;
            _tunnelState.Info.Ip = configuration.client_ip;

            // Only an empty name is filled here. The name is set to the VPN server unconditionally
            // once the trust check passes.
            if (string.IsNullOrEmpty(_tunnelState.Info._tunnelName))
            {
                _tunnelState.Info._tunnelName = _tunnelState.Info.VpnServer;
            }

            _tunnelState.Info.TunnelError = new Models.Error();

            // The exempted host names are rebuilt only when routes changed. A plain tunnel change
            // keeps the current host list.
            if ((changes & TunnelConfig.Changes.RouteChange) != 0)
            {
                _tunnelState.Info._exemptedHosts = CreateExemptedHostList(configuration);
            }
            // These transient statuses are published so subscribers can show progress. The status
            // is always overwritten before the method returns.
            _tunnelState.Info.Status = "Trusted Network Check";
            PubSub.PubSubEventArgs<Models.Tunnel> tunnelEvent = new PubSub.PubSubEventArgs<Models.Tunnel>(_tunnelState, "");
            Publish<PubSub.PubSubEventArgs<Models.Tunnel>>(tunnelEvent);

            var isNetWorkTrust = await IsNetworkTrusted(configuration.ts.connection_profile.trusted_network_settings);

            // For example, on a trusted network whose traffic steering is disabled but private
            // access is not, CanStartTSTunnel is false and CanStartPrivateAccessTunnel true, so
            // the tunnel starts for private access only. IsNeedAddDefaultRoute is then false, so
            // no peer gets the default route.
            if (!isNetWorkTrust || CanStartTSTunnel(isNetWorkTrust) || CanStartPrivateAccessTunnel(isNetWorkTrust))
            {
                _logService.LogInfo($"Trust network state {isNetWorkTrust},proceed start tunnel");
                _tunnelState.Info.InTrustedNetwork = false;

                // Measured before the entries are removed below. This decides between the
                // service's Start, for a tunnel that was not running, and its Update, for one that
                // was.
                bool tunnelRunning = (EnabledTunnelCount() > 0);

                // The old entry is removed under the old name, because the name may change next
                // when vpn_server has changed.
                if (_tunnelState.Info._pausedTunnels.ContainsKey(_tunnelState.Info._tunnelName))
                {
                    _tunnelState.Info._pausedTunnels.Remove(_tunnelState.Info._tunnelName);
                }

                if (_tunnelState.Info._activeTunnels.ContainsKey(_tunnelState.Info._tunnelName))
                {
                    _tunnelState.Info._activeTunnels.Remove(_tunnelState.Info._tunnelName);
                }

                // From here on, the active and paused maps are keyed by the new server name.
                _tunnelState.Info._tunnelName = _tunnelState.Info.VpnServer;

                // Exempted host addresses are resolved before the config is built, so the first
                // exempted route list already holds them.
                _tunnelState.Info.Status = "Resolving DNS";
                tunnelEvent = new PubSub.PubSubEventArgs<Models.Tunnel>(_tunnelState, "");
                Publish<PubSub.PubSubEventArgs<Models.Tunnel>>(tunnelEvent);

                // add resolved vpn server hostnames to exempted list
                await RefreshExemptedHostIps();

                (var config, var wgconfigs, bool selectedByDns) = CreateTunnelConfig(configuration, startPauseTunnel);

                // Kept as the last config sent to the service, whether the call below succeeds or
                // not.
                _tunnelConfig = config;

                // A different server selection from the last start adds TunnelReset, so the
                // service drops its existing peer connections.
                if (_tunnelState.Info.Wireguard != null &&
                    WireguardChanged(_tunnelState.Info.Wireguard, wgconfigs))
                {
                    _logService.LogInfo($"vpn server wg config has changed, peer connections will be reset.");
                    changes |= TunnelConfig.Changes.TunnelReset;
                }

                // The exempted list is computed again for the published state. For an STS or
                // mpa-only tunnel the state shows this list even though the config carries none.
                _tunnelState.Info.ExemptedNetworks = CreateTunnelExemptedConfig(configuration);
                // The default-route peer is primary if there is one. Otherwise it is the first
                // peer with an active probe, or peer 0.
                _tunnelState.Info.PrimaryTunnel = GetPrimaryTunnel(config, _probeState);
                _tunnelState.Info.Wireguard = wgconfigs;
                _tunnelState.Info.SelectedByDns = selectedByDns;

                _tunnelState.Info.Status = "Connecting";
                tunnelEvent = new PubSub.PubSubEventArgs<Models.Tunnel>(_tunnelState, "");
                Publish<PubSub.PubSubEventArgs<Models.Tunnel>>(tunnelEvent);
                // Detailed logging starts a background network capture of the probe and VPN server
                // addresses. HandleProbeEvent stops it.
                if (_isGetLogDetails) {
                    var listProbeServer = new List<string>();
                    var listVpnServer = new List<string>();
                    foreach (Models.Wireguard wg in _tunnelState.Info.Wireguard) {
                        listProbeServer.Add(wg.ip);
                        listVpnServer.Add(wg.public_ip);
                    }
                    _ = Task.Run(() => _logService.StartCaptureNetwork(listProbeServer, listVpnServer));
                }
                TunnelService.TunnelError tunnelError;

                // A fresh start resets the counters and the start time that Duration is measured
                // from.
                if (!tunnelRunning)
                {
                    _logService.LogInfo("Tunnel is not running, proceed start tunnel");
                    _tunnelState.Info._tunnelStartTime = DateTime.Now;
                    _tunnelState.Info.BytesSent = 0;
                    _tunnelState.Info.BytesReceived = 0;
                    _tunnelState.Info.Duration = 0;
                    _tunnelState.Info.ResetAdapter = false;
                    tunnelError = await _tunnelService.Start(config);
                }
                else
                {
                    _logService.LogInfo("Tunnel is already running, proceed update tunnel");
                    // An update always includes TunnelChange. After a long sleep the ResetAdapter
                    // flag adds TunnelReset once and is then cleared.
                    config.Changed = changes | TunnelConfig.Changes.TunnelChange;
                    if (_tunnelState.Info.ResetAdapter)
                    {
                        _tunnelState.Info.ResetAdapter = false;
                        config.Changed |= TunnelConfig.Changes.TunnelReset;
                    }
                    tunnelError = await _tunnelService.Update(config);
                }

                // The service's error code, message and the code's name are copied into the
                // published state, on success too.
                _tunnelState.Info.TunnelError.Code = (int)tunnelError.Code;
                _tunnelState.Info.TunnelError.Message = tunnelError.Message;
                _tunnelState.Info.TunnelError.Name = tunnelError.Code.ToString();

                // A new event: the "Connecting" one may not have reached every subscriber yet.
                tunnelEvent = new PubSub.PubSubEventArgs<Models.Tunnel>(_tunnelState, "");
                // The outcome is decided by the service's Status flag alone.
                if (tunnelError.Status)
                {
                    // The next exempted-host DNS refresh is scheduled polling_interval seconds
                    // ahead. For example, with 300 the first refresh comes five minutes after the
                    // start, since the DNS was just resolved.
                    _tunnelState.Info._exemptedHostNextDnsRefreshTime = DateTime.Now.AddSeconds(configuration.polling_interval);
                    // A paused start is recorded as paused, so EnabledTunnelCount still counts it,
                    // while the maps keep it out of active-only checks such as PauseTunnel.
                    if (startPauseTunnel)
                    {
                        _logService.LogInfo($"Adding to paused tunnel");
                        _tunnelState.Info._pausedTunnels.TryAdd(_tunnelState.Info._tunnelName, configuration);
                    }
                    else
                    {
                        _tunnelState.Info._activeTunnels.TryAdd(_tunnelState.Info._tunnelName, configuration);
                    }
                    
                    tunnelEvent.Action = "STARTED";

                    // The default tunnel has no real server probe to wait for. Other tunnels stay
                    // Connecting until HandleProbeEvent sees the primary probe ACTIVE.
                    if (_isDefaultTunnelRunning)
                    {
                        _tunnelState.Info.Status = "Connected";
                    }
                }
                else
                {
                    // The entries were already removed above, so StopTunnel finds nothing to drop
                    // and simply stops the service with the adapter closed.
                    _tunnelState.Info.Status = "Failed";
                    tunnelEvent.Action = "STOPPED";

                    _logService.LogInfo("start failed, stop tunnel");
                    // After the stop the method waits five seconds before queueing the failover.
                    await StopTunnel(_tunnelState.Info._tunnelName);

                    // when tunnel start fail for dns issue, wait for dns to update
                    await Task.Delay(5000);

                    // queue a failover
                    _logService.LogInfo("queue failover");
                    // Published as a UI command of type "failover", which
                    // HandleUICommandTunnelEvent handles by running FailoverTunnel. Each failed
                    // start queues one more.
                    Models.UICommandTunnelMessage uiMessage = new Models.UICommandTunnelMessage(new Models.UICommandTunnel() { Type = "failover" });
                    var message = new PubSub.PubSubEventArgs<Models.UICommandTunnelMessage>(uiMessage, "");
                    Publish<PubSub.PubSubEventArgs<Models.UICommandTunnelMessage>>(message);
                }

                // The runtime WireGuard config is read from the service only for the log.
                string wgConfig = TunnelService.GetConfigAsString(); 

                if (!string.IsNullOrEmpty(wgConfig))
                {
                    _logService.LogInfo($"Wireguard Runtime config {wgConfig}");
                }

                // track all gateway routes
                _tunnelState.Info.AddedRoutes = TunnelService.GetAddedRoutes() ?? new();

                // The event was created before the final status was set, so it is pointed at the
                // current state again before publishing.
                tunnelEvent.State = _tunnelState;
                _logService.LogInfo($"Publish tunnel event action={tunnelEvent.Action}, state={tunnelEvent.State.Info.Status} active={tunnelEvent.State.Info._activeTunnels.Count},paused={tunnelEvent.State.Info._pausedTunnels.Count}");
                Publish<PubSub.PubSubEventArgs<Models.Tunnel>>(tunnelEvent);

                // Returns the service's verdict, which FailoverTunnel and the UI command handler
                // use to decide whether the tunnel is up.
                return tunnelError.Status;
            }

            // trusted network
            _logService.LogInfo($"Connected to trusted network, proceed stop tunnel");
            // Only a trusted network that allows neither tunnel type reaches here.
            _tunnelState.Info.InTrustedNetwork = true;
            tunnelEvent = new PubSub.PubSubEventArgs<Models.Tunnel>(_tunnelState, "");

            // Only an active entry is stopped. The event says "STOPPED" in that case and
            // "ACTION_START_SKIPPED" when there was nothing to stop.
            if (_tunnelState.Info._activeTunnels.ContainsKey(_tunnelState.Info._tunnelName))
            {
                await StopTunnel(_tunnelState.Info._tunnelName);
                tunnelEvent.Action = "STOPPED";
            }
            else
            {
                tunnelEvent.Action = "ACTION_START_SKIPPED";
            }

            // The trusted path always ends Disconnected and returns true, so callers do not retry.
            _tunnelState.Info.Status = "Disconnected";

            tunnelEvent.State = _tunnelState;

            Publish<PubSub.PubSubEventArgs<Models.Tunnel>>(tunnelEvent);

            return true;
        }

        /// <summary>
        /// Pauses only a tunnel recorded as active: the entry moves to the paused map and the
        /// config is rebuilt and sent without the default route or exempted routes, so only
        /// per-server and app routes remain. A tunnel that is not active returns false and nothing
        /// changes.
        /// </summary>
        private async Task<bool> PauseTunnel(string tunnelName)
        {
            // The entry is moved before the update and stays moved even when the service update
            // fails.
            if (_tunnelState.Info._activeTunnels.TryGetValue(tunnelName, out var configuration))
            {
                _tunnelState.Info._activeTunnels.Remove(tunnelName);
                _tunnelState.Info._pausedTunnels.TryAdd(tunnelName, configuration);

                (var config, var wgconfigs, bool selectedByDns) = CreateTunnelConfig(configuration);

                // Computed before the default route is stripped, so the index points at the peer
                // that carried it.
                _tunnelState.Info.PrimaryTunnel = GetPrimaryTunnel(config, _probeState);
                _tunnelState.Info.Wireguard = wgconfigs;
                _tunnelState.Info.SelectedByDns = selectedByDns;

                // Remove default route when pausing tunnel so nothing goes through the tunnel
                config.Peers[_tunnelState.Info.PrimaryTunnel].AllowedIPs.RemoveAll(allowedIp => allowedIp.StartsWith(ALLOWED_IP_DEFAULT_ROUTE));

                // The published exempted list is cleared as well, so the state matches what the
                // service now holds.
                config.Exempted = new();
                _tunnelState.Info.ExemptedNetworks = new();

                // Both flags are set so the service rebuilds peers and routes.
                config.Changed = TunnelConfig.Changes.TunnelChange | TunnelConfig.Changes.RouteChange;
                TunnelService.TunnelError tunnelError = await _tunnelService.Update(config);

                _tunnelConfig = config;

                return tunnelError.Status;
            }

            return false;
        }

        /// <summary>
        /// Rebuilds and re-sends the config of a running tunnel, active or paused, so that its
        /// peers pick up the current app destinations. With removeExempted the config also drops
        /// the default route and exempted routes. It returns false when no tunnel with that name is
        /// recorded.
        /// </summary>
        private async Task<bool> UpdateAllowedIps(string tunnelName, bool removeExempted = false)
        {
            _logService.LogInfo("Update allowed ips");
            // The active map is checked first, and the paused map is used only when the active one
            // has no entry.
            if (_tunnelState.Info._activeTunnels.TryGetValue(tunnelName, out var configuration)
                || _tunnelState.Info._pausedTunnels.TryGetValue(tunnelName, out configuration))
            {
                (var config, var wgconfigs, bool selectedByDns) = CreateTunnelConfig(configuration,removeExempted);

                _tunnelState.Info.PrimaryTunnel = GetPrimaryTunnel(config, _probeState);
                _tunnelState.Info.Wireguard = wgconfigs;
                _tunnelState.Info.SelectedByDns = selectedByDns;
                // The published exempted list follows the same choice as the config.
                _tunnelState.Info.ExemptedNetworks = removeExempted ? new() : CreateTunnelExemptedConfig(configuration);

                // Always sent as an update. This method never starts a stopped tunnel.
                config.Changed = TunnelConfig.Changes.TunnelChange | TunnelConfig.Changes.RouteChange;
                TunnelService.TunnelError tunnelError = await _tunnelService.Update(config);

                _tunnelConfig = config;
                string wgConfig = TunnelService.GetConfigAsString();

                if (!string.IsNullOrEmpty(wgConfig))
                {
                    _logService.LogInfo($"Wireguard Runtime config {wgConfig}");
                }

                return tunnelError.Status;
            }

            return false;
        }

        /// <summary>
        /// Removes the name from whichever map holds it, active first, then stops the service and
        /// closes the adapter. Both branches stop the service, so it is stopped even when another
        /// entry remains.
        /// </summary>
        private async Task<bool> StopTunnel(string tunnelName)
        {
            if (_tunnelState.Info._activeTunnels.ContainsKey(tunnelName))
            {
                _tunnelState.Info._activeTunnels.Remove(tunnelName);
            }
            else if(_tunnelState.Info._pausedTunnels.ContainsKey(tunnelName))
            {
                _tunnelState.Info._pausedTunnels.Remove(tunnelName);
            }

            // EnabledTunnelCount is checked after the removal. Above zero only changes the log
            // line, not the stop.
            if (EnabledTunnelCount() == 0)
            {
                return await _tunnelService.Stop(closeAdapter: true);
            }
            _logService.LogError("Multiple tunnels active");

            return await _tunnelService.Stop(closeAdapter: true);
        }

        /// <summary>
        /// Tries to start the tunnel again with a TunnelChange. Every case that skips it returns
        /// true: no policy, access forbidden, no tunnel type allowed, all probes down with nothing
        /// new to try, or a fail-open condition, which disconnects. Only a failed StartTunnel
        /// returns false.
        /// </summary>
        private async Task<bool> FailoverTunnel(string tunnelName)
        {
            // Before any policy arrives there is nothing to start.
            if (_configurationState is null)
            {
                _logService.LogError("Skip failover, no configuration");
                return true;
            }

            // The status text was copied into the policy by the access-forbidden branch of
            // HandleConfigurationEvent, so this holds until a new policy replaces it.
            if (_configurationState.Status is not null && _configurationState.Status.Equals("AccessForbidden"))
            {
                _logService.LogError("Skip failover, access forbidden");
                // close tunnel when access forbidden.
                return true;
            }

            // Each check receives the device's current trust flag. When neither private access nor
            // traffic steering may start, nothing is started.
            if (!CanStartPrivateAccessTunnel(_deviceStatus.NetworkStatus.IsTrustedNetwork) && !CanStartTSTunnel(_deviceStatus.NetworkStatus.IsTrustedNetwork))
            {
                _logService.LogInfo($"Skip failover, authentication state is {_authenticationState.State.ToString()} , timeout {_authenticationState.Timeout }");
                return true;
            }

            // A connecting, paused or disabled tunnel with every probe down is restarted only when
            // the DNS answer now selects other servers or an adapter reset is pending after sleep.
            if (_tunnelState.Info.Status.Equals("Connecting") ||
                _tunnelState.Info.Status.Equals("Paused") ||
                _tunnelState.Info.Status.Equals("Disabled"))
            {
                // VpnServerDnsHasChanged resolves DNS and can block for several seconds. It runs
                // only when all probes are down.
                if (AllProbesFailedOrInactive() && !VpnServerDnsHasChanged() && !_tunnelState.Info.ResetAdapter)
                {
                    _logService.LogInfo($"Tunnel is connecting/paused/disabled and all vpn servers are failed or inactive, skip failover");
                    
                    var eventmessage = new PubSub.PubSubEventArgs<Models.Tunnel>(_tunnelState, "FAILOVER_SKIPPED");
                    Publish<PubSub.PubSubEventArgs<Models.Tunnel>>(eventmessage);
                    return true;
                }
            }

            // For example, under a fail-open policy inside a captive portal, failover disconnects
            // instead of reconnecting.
            if (ShouldFailOpen(_configurationState))
            {
                _logService.LogInfo($"No Internet or in Captive Portal and failed open policy will not start tunnel");
                await DisconnectTunnel();
                return true;
            }


            _logService.LogInfo($"Failover {tunnelName} tunnel");

            // Published before the start, so subscribers see the failover even when the start
            // fails.
            var tunnelEvent = new PubSub.PubSubEventArgs<Models.Tunnel>(_tunnelState, "FAILOVER");
            Publish<PubSub.PubSubEventArgs<Models.Tunnel>>(tunnelEvent);

            // The default-tunnel flag is passed through, so a failover keeps a fail-closed default
            // tunnel in that mode. A paused or disabled tunnel is started paused again, without the
            // default route.
            bool keepPaused = _lastUICommandTunnel.Equals("Paused") || _lastUICommandTunnel.Equals("Disabled");
            // The default-tunnel flag is passed through, and a tunnel paused or disabled by the
            // user is started paused without the default route.
            var status = await StartTunnel(_configurationState, changes: TunnelConfig.Changes.TunnelChange, isDefaultTunnel: _isDefaultTunnelRunning, startPauseTunnel: keepPaused);

            if (!status)
            {
                _logService.LogError("Failover failed to start tunnel");
            }
            else
            {
                // StartTunnel leaves "Connecting" or another status, so the user's Paused or
                // Disabled status is written back.
                if (keepPaused)
                {
                    // _lastUICommandTunnel is "Paused" or "Disabled" on this path, both valid
                    // status texts.
                    _tunnelState.Info.Status = _lastUICommandTunnel;
                }

                tunnelEvent = new PubSub.PubSubEventArgs<Models.Tunnel>(_tunnelState, "");
                Publish<PubSub.PubSubEventArgs<Models.Tunnel>>(tunnelEvent);
            }

            return status;
        }

        /// <summary>
        /// Recomputes the time left in a pause or disable and, once it runs out or a resume is
        /// forced, publishes "pause_cancel" for a paused tunnel or "enable" for a disabled one. The
        /// published command does the actual resume, in HandleUICommandTunnelEvent.
        /// </summary>
        private void CheckPausedDisabledTunnel(bool forceEnableResume = false)
        {
            // check if need to reset the timer
            if (_tunnelState.Info.Status.Equals("Paused") ||
                _tunnelState.Info.Status.Equals("Disabled"))
            {
                // A forced resume uses a zero span. Otherwise it is the end time minus now.
                var timeDiff = forceEnableResume ? new TimeSpan(0, 0, 0) : _tunnelState.Info.PauseDisableEndTime - DateTime.Now;
                _tunnelState.Info.RemainingPauseDisable = (long)timeDiff.TotalSeconds;
                // The cast drops the fraction. For example, 0.6 s left becomes 0 and the resume
                // fires on that tick, while 1.4 s becomes 1 and waits one more tick.
                if (_tunnelState.Info.RemainingPauseDisable <= 0 || forceEnableResume)
                {
                    _logService.LogInfo($"Pause/Disable ({_tunnelState.Info.Status}) time expired, starting tunnel.");
                    _tunnelState.Info.RemainingPauseDisable = 0;
                    Models.UICommandTunnel uiCommandTunnelParams = new Models.UICommandTunnel();
                    // Only the Paused and Disabled statuses reach here, so anything but Paused
                    // means Disabled.
                    if (_tunnelState.Info.Status.Equals("Paused"))
                    {
                        uiCommandTunnelParams.Type = "pause_cancel";
                    }
                    else
                    {
                        uiCommandTunnelParams.Type = "enable";
                    }
                    var uiCommandTunnelMessage = new Models.UICommandTunnelMessage(uiCommandTunnelParams);
                    var uiCommandTunnelEventArgs = new PubSub.PubSubEventArgs<Models.UICommandTunnelMessage>(uiCommandTunnelMessage, "");
                    Publish<PubSub.PubSubEventArgs<Models.UICommandTunnelMessage>>(uiCommandTunnelEventArgs);
                }
            }
        }

        /// <summary>
        /// Reads the byte counters for the tunnel address, recomputes the duration from the start
        /// time, and publishes a STATS event on every tick.
        /// </summary>
        async private Task CheckTunnelStats()
        {
            TunnelConfig.Stats stats = await TunnelService.Stats(_tunnelState.Info.Ip);

            _tunnelState.Info.BytesReceived = stats.RxBytes;
            _tunnelState.Info.BytesSent = stats.TxBytes;

            // For example, a tunnel started 125.7 s ago shows a duration of 125.
            TimeSpan duration = DateTime.Now - _tunnelState.Info._tunnelStartTime;
            _tunnelState.Info.Duration = (int)duration.TotalSeconds;

            var tunnelEvent = new PubSub.PubSubEventArgs<Models.Tunnel>(_tunnelState, "STATS");
            Publish<PubSub.PubSubEventArgs<Models.Tunnel>>(tunnelEvent);

            // Logged only when more than 60 whole seconds have passed since the last write.
            if ((int)(DateTime.Now - _lastStatsPrint).TotalSeconds > PRINT_STATS_TIME)
            {
                _lastStatsPrint = DateTime.Now;
                _logService.LogInfo($"Tunnel RxBtyes = {_tunnelState.Info.BytesReceived}, TxBytes = {_tunnelState.Info.BytesSent}");
            }

        }

        /// <summary>
        /// Resolves the VPN server again and compares the result with the current selection. A
        /// fallback selection counts as no change, and a tunnel with no selection yet counts as
        /// changed.
        /// </summary>
        private bool VpnServerDnsHasChanged()
        {
            _logService.LogInfo("Check for vpn server dns changes");
            var (wgconfigs, selectedByDns) = GetVpnServerWireguardConfigs(_configurationState);

            // Without a DNS-based answer there is nothing new to compare, so the current servers
            // are kept.
            if (!selectedByDns)
            {
                _logService.LogError($"Unable to get vpn server configs from DNS");
                return false;
            }

            // No selection yet means any DNS answer is new.
            if (_tunnelState.Info.Wireguard == null)
            {
                return true;
            }
            
            return WireguardChanged(_tunnelState.Info.Wireguard, wgconfigs);
        }

        /// <summary>
        /// Refreshes the exempted hosts when the scheduled time has passed or when now is true. The
        /// next time is set before resolving, so a slow or failing lookup does not cause a refresh
        /// on every tick.
        /// </summary>
        async private Task CheckExemptedHostsDnsRefresh(bool now = false)
        {
            // For example, with the next refresh due 30 s ago the difference is -30, so the
            // refresh runs.
            if ((_tunnelState.Info._exemptedHostNextDnsRefreshTime - DateTime.Now).TotalSeconds <= 0 || now)
            {
                // For example, with polling_interval 300 the next refresh is five minutes away.
                _tunnelState.Info._exemptedHostNextDnsRefreshTime = DateTime.Now.AddSeconds(_configurationState.polling_interval);
                if (await RefreshExemptedHostIps())
                {
                    UpdateTunnelExempted();
                }
            }
        }

        /// <summary>
        /// Resolves every exempted host without flushing the resolver cache and merges the answers
        /// into the cache, stamping each address with the time it was last seen. Addresses not seen
        /// for 12 hours are dropped. It returns true when any address was added or dropped.
        /// </summary>
        async private Task<bool> RefreshExemptedHostIps()
        {
            bool changed = false;

            // A host whose lookup fails keeps its cached addresses until they age out.
            foreach (string host in _tunnelState.Info._exemptedHosts)
            {
                _logService.LogInfo($"RefreshExemptedHostIps for {host}");

                // The lookup runs outside the lock, because awaiting inside a lock statement is
                // not allowed.
                IPHostEntry entry = await GetIpHostEntryForHost(host, clearCache: false);

                if (entry is not null)
                {
                    // Only the merge runs under the lock. The aging pass below does not take it.
                    lock (_exemptedLock) //  Make this process thread safe
                    {
                        // A known address only gets a new time stamp and does not count as a
                        // change. A new address is added and does.
                        if (_tunnelState.Info._exemptedHostIpsCache.TryGetValue(host, out var hostIps))
                        {
                            foreach (IPAddress address in entry.AddressList)
                            {
                                if (hostIps.ContainsKey(address))
                                {
                                    // just update the dns refresh time
                                    hostIps[address] = DateTime.Now;
                                }
                                else
                                {
                                    _logService.LogInfo($"RefreshExemptedHostIps Add IPs record {address} to host {host}");
                                    hostIps.Add(address, DateTime.Now);
                                    changed = true;
                                }
                            }
                            _tunnelState.Info._exemptedHostIpsCache[host] = hostIps;
                        }
                        else
                        {
                            // A host seen for the first time always counts as changed, even if it
                            // resolved to the same addresses as another host.
                            hostIps = new Dictionary<IPAddress, DateTime>();
                            _logService.LogInfo($"RefreshExemptedHostIps Add new host {host} with IPs {string.Join(',', entry.AddressList)}");
                            foreach (IPAddress address in entry.AddressList)
                            {
                                hostIps.Add(address, DateTime.Now);
                            }
                            _tunnelState.Info._exemptedHostIpsCache.Add(host, hostIps);
                            changed = true;
                        }
                    }
                }
            }

            // Answers that drop an address do not remove it at once. It stays routed until its
            // time stamp is 12 hours old.
            foreach (var host in _tunnelState.Info._exemptedHostIpsCache)
            {
                foreach (var ip in host.Value)
                {
                    // For example, an address last seen 13 hours ago is removed on the next
                    // refresh, while one seen 11 hours ago stays.
                    if ((DateTime.Now - ip.Value).TotalHours >= 12)
                    {
                        host.Value.Remove(ip.Key);
                        changed = true;
                    }
                }
            }

            return changed;
        }
        /// <summary>
        /// Recomputes the exempted routes and pushes them straight to the service. For STS or
        /// mpa-only tunnels, which carry no exempted routes, it only publishes UPDATE_EXEMPTED with
        /// the new list.
        /// </summary>
        private void UpdateTunnelExempted()
        {
            // The published list is updated in both cases.
            _tunnelState.Info.ExemptedNetworks = CreateTunnelExemptedConfig(_configurationState);

            TunnelService.TunnelError tunnelError;

            // These are the same conditions under which CreateTunnelConfig leaves out exempted
            // routes.
            if (_configurationState?.ts?.connection_profile?.selective_traffic_steering?.Count > 0 ||
                _configurationState.ts.connection_profile.profile_mode is not null && _configurationState.ts.connection_profile.profile_mode.Equals(Models.ProfileModeType.mpa.ToString()))
            {
                _logService.LogInfo("STS/MPA mode update exempted");
                var eventmessage = new PubSub.PubSubEventArgs<Models.Tunnel>(_tunnelState, "UPDATE_EXEMPTED");
                Publish<PubSub.PubSubEventArgs<Models.Tunnel>>(eventmessage);
                return;
            }

            // The service's result is only logged. A failure leaves the old routes in place until
            // the next refresh.
            tunnelError = TunnelService.GetInstance.UpdateExempted(_tunnelState.Info.ExemptedNetworks);

            _logService.LogInfo($"TunnelUpdateExempted status {tunnelError.Status.ToString()} error code {tunnelError.Code.ToString()} error message {tunnelError.Message}");
        }


        public static string GetHostFromUrlOrRoute(string urlOrHost)
        {
            string host = null;

            // Strings without a scheme are not absolute URIs and fall through to the host-name
            // check.
            if (Uri.TryCreate(urlOrHost, UriKind.Absolute, out Uri? url))
            {
                host = url.Host;
            }
            else if (Uri.CheckHostName(urlOrHost).Equals(UriHostNameType.Dns))
            {
                host = urlOrHost;
            }

            return host;
        }

        /// <summary>
        /// Looks up IPv4 addresses only. An empty answer comes back as null. Socket errors whose
        /// message says the host does not exist or has no data end at once, while other socket
        /// errors are retried up to the limit. Any other exception ends the lookup, and it returns
        /// null when no usable answer was found.
        /// </summary>
        async public Task<IPHostEntry> GetIpHostEntryForHost(string host, bool clearCache = true)
        {
            IPHostEntry entry = null;
            int tryAgainCount = 0;

            // Flushing the cached entry forces a fresh DNS query. RefreshExemptedHostIps passes
            // false and accepts cached answers.
            if (clearCache)
            {
                ClearDnsCacheEntry(host);
            }

            while (true)
            {
                try
                {
                    // Only InterNetwork addresses are returned, so an IPv6-only host counts as
                    // unresolved.
                    entry = await Dns.GetHostEntryAsync(host, AddressFamily.InterNetwork);

                    // A zero-length answer is turned into null, so callers only need to check for
                    // null.
                    if (entry is not null && entry.AddressList?.Length == 0)
                    {
                        _logService.LogInfo($"Failed to resolve {host}");
                        entry = null;
                    }
                    break;
                }
                catch (Exception e)
                {
                    // Only SocketException is retried. Any other exception breaks out with the
                    // entry still null.
                    if (e is SocketException)
                    {
                        var exceptionMessage = e.Message;
                        // The decision rests on the message text, lowercased. Messages in another
                        // language or with other wording fall through to the retry path.
                        if (exceptionMessage.ToLower().Contains("no such host is known") || exceptionMessage.ToLower().Contains("the requested name is valid, but no data of the requested type was found"))
                        {
                            _logService.LogError($"Socket exception: {exceptionMessage} App does not support to retry resolving DNS for host {host}.");
                            break;
                        }

                        // For example, three transient errors in a row give three 4 s waits, and
                        // the fourth error ends the lookup.
                        tryAgainCount++;
                        if (tryAgainCount < DNS_MAX_RETRIES)
                        {
                            _logService.LogInfo($"Socket Exception: {exceptionMessage} Retry DNS {tryAgainCount} after {DNS_RETRY_DELAY}ms delay for host {host}");
                            await Task.Delay(DNS_RETRY_DELAY);
                        }
                        else
                        {
                            _logService.LogError($"Exceeded DNS socket error max retries. Exception {e.ToString()}");
                            break;
                        }
                    }
                    else
                    {
                        _logService.LogError($"Exception {e.ToString()}");
                        break;
                    }
                }
            }

            return entry;
        }

        /// <summary>
        /// Drops the host from the resolver cache through the Windows DNS API. Any failure,
        /// including a failure to load the entry point, is logged and does not stop the lookup that
        /// follows.
        /// </summary>
        private void ClearDnsCacheEntry(string host)
        {
            try
            {
                if(DnsFlushResolverCacheEntry(host) == 0)
                {
                    _logService.LogInfo($"ClearDnsCacheEntry {host} was not in cache");
                }
                else
                {
                    _logService.LogInfo($"ClearDnsCacheEntry {host} was cleared from cache");
                }
            }
            catch (Exception e)
            {
                _logService.LogError($"Exception: {e.ToString()}");
            }
        }

        /// <summary>
        /// Stops the service only when a tunnel is recorded, sets the trusted flag if the device is
        /// on a trusted network, and always leaves the status Disconnected. The published action is
        /// "STOPPED" only when something was stopped.
        /// </summary>
        private async Task DisconnectTunnel()
        {
            _logService.LogInfo("Disconnect tunnel");

            PubSub.PubSubEventArgs<Models.Tunnel> eventArgs = new PubSub.PubSubEventArgs<Models.Tunnel>(_tunnelState, "");
            // For example, with no active or paused entry the service is not called and the event
            // goes out with an empty action.
            if (EnabledTunnelCount() > 0)
            {
                await StopTunnel(_tunnelState.Info._tunnelName);
                eventArgs.Action = "STOPPED";
            }

            // The flag is only set here, never cleared, and StartTunnel clears it when it
            // proceeds.
            if (_deviceStatus.NetworkStatus.IsTrustedNetwork)
            {
                _tunnelState.Info.InTrustedNetwork = true;
            }

            _tunnelState.Info.Status = "Disconnected";

            eventArgs.State = _tunnelState;
            Publish(eventArgs);
        }

        /// <summary>
        /// Stops the service unconditionally, forgets every active and paused entry and zeroes the
        /// counters. It publishes nothing, so each caller publishes STOPPED itself.
        /// </summary>
        private async Task StopAllTunnels()
        {
            _logService.LogInfo($"Stop all tunnels");

            // Called even when no tunnel is recorded, since sessions can end while the service
            // still runs.
            await _tunnelService.Stop(closeAdapter: true);

            _tunnelState.Info._activeTunnels.Clear();
            _tunnelState.Info._pausedTunnels.Clear();
            _tunnelState.Info.Status = "Disconnected";
            _tunnelState.Info.BytesSent = 0;
            _tunnelState.Info.BytesReceived = 0;
            _tunnelState.Info.Duration = 0;
        }

        /// <summary>
        /// Counts paused tunnels as running, so resume and stop logic treats a paused tunnel as
        /// present.
        /// </summary>
        private int EnabledTunnelCount()
        {
            if (_tunnelState != null)
            {
                return _tunnelState.Info._activeTunnels.Count + _tunnelState.Info._pausedTunnels.Count;
            }

            return 0;
        }

        /// <summary>
        /// True only for an explicit "open" failure mode while the device is in a captive portal or
        /// has no internet. For example, "open" with internet and no portal gives false and the
        /// tunnel is started.
        /// </summary>
        private bool ShouldFailOpen(Models.Configuration configuration)
        {
            return configuration is not null && configuration.ts is not null && configuration.ts.connection_profile.failure_mode is not null &&
                   configuration.ts.connection_profile.failure_mode.Equals("open") &&
                   (_deviceStatus.NetworkStatus.IsCaptivePortal || !_deviceStatus.NetworkStatus.IsInternetAvailable);
        }

        /// <summary>
        /// Unlike ShouldFailOpen, this ignores the network and treats a missing or empty
        /// failure_mode as open.
        /// </summary>
        private bool IsFailOpen()
        {
            return _configurationState?.ts?.connection_profile is not null
                && (String.IsNullOrEmpty(_configurationState.ts.connection_profile.failure_mode) || _configurationState.ts.connection_profile.failure_mode.Equals("open"));
        }
       

        /// <summary>
        /// A REAUTHENTICATE with a non-zero timeout still counts as authenticated.
        /// </summary>
        private bool NotAuthenticated()
        {
            return _authenticationState.State.Equals("UNAUTHENTICATED") ||
                   (_authenticationState.State.Equals("REAUTHENTICATE") && _authenticationState.Timeout == 0);
        }

        /// <summary>
        /// Refuses only when the user signed out or the session is not authenticated, and the
        /// policy fails open. A fail-closed policy may start while unauthenticated.
        /// </summary>
        private bool CanStartTunnel()
        {
            if (_tunnelState.Info.UserSignedOut || NotAuthenticated())
            {
                if (IsFailOpen())
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Private access may start unless the profile is ts-only, a trusted network disables it,
        /// or the user disabled the tunnel with no app connected. It then defers to CanStartTunnel.
        /// </summary>
        private bool CanStartPrivateAccessTunnel(bool trusted)
        {
            // A policy without a mode is not a ts-only one.
            if (_configurationState.ts.connection_profile.profile_mode is not null &&
                _configurationState.ts.connection_profile.profile_mode.Equals(Models.ProfileModeType.ts.ToString()))
            {
                _logService.LogInfo($"Profile mode is ts, should not start mpa tunnel");
                return false;
            }
            // The caller supplies the trust flag: StartTunnel passes its own check's result, and
            // the other callers pass the device status.
            if (trusted && _configurationState.ts.connection_profile.trusted_network_settings.disable_capability.private_access)
            {
                _logService.LogInfo($"In trusted network and trusted_network_settings.disable_capability.private_access is set, should not start mpa tunnel");
                return false;
            }

            // Disabling stops private access too, unless an app is connected, in which case
            // combined mode keeps the tunnel for that app.
            if (_tunnelState.Info.Status == "Disabled")
            {
                if (ExistOneAppConnected(_flowDataState)){
                    return CanStartTunnel();
                }
                _logService.LogInfo($"User has disabled tunnel, should not start mpa tunnel");
                return false;
            }

            return CanStartTunnel();
        }

        /// <summary>
        /// Traffic steering may start unless the profile is mpa-only, a trusted network disables
        /// it, or the user paused or disabled the tunnel. It then defers to CanStartTunnel.
        /// </summary>
        private bool CanStartTSTunnel(bool trusted)
        {
            if(_configurationState.ts.connection_profile.profile_mode is not null &&
                _configurationState.ts.connection_profile.profile_mode.Equals(Models.ProfileModeType.mpa.ToString()))
            {
                _logService.LogInfo($"Profile mode is mpa, should not start ts tunnel");
                return false;
            }
            // For example, on a trusted network with traffic_steering disabled this returns false,
            // and IsNeedAddDefaultRoute gives no peer the default route.
            if (trusted && _configurationState.ts.connection_profile.trusted_network_settings.disable_capability.traffic_steering)
            {
                _logService.LogInfo($"In trusted network and trusted_network_settings.disable_capability.traffic_steering is set, should not start ts tunnel");
                return false;
            }

            // Unlike private access, a pause also blocks traffic steering, which is how a paused
            // tunnel loses its default route when rebuilt.
            if ((_tunnelState.Info.Status == "Disabled" || _tunnelState.Info.Status == "Paused"))
            { 
                _logService.LogInfo($"User has paused/disabled tunnel, should not start ts tunnel");
                return false;
            }

            return CanStartTunnel();
        }
        /// <summary>
        /// Collects the host names whose resolved addresses are routed around the tunnel: the
        /// active web probe host, every active web probe host while in a captive portal under a
        /// fail-closed policy, and every host or URL host in the policy's exempted networks.
        /// Mpa-only mode returns an empty list.
        /// </summary>
        private List<string> CreateExemptedHostList(Models.Configuration configuration)
        {
            // Mpa-only tunnels carry no default route, so there is nothing to route around.
            if (IsMpaOnlyMode(configuration))
            {
                _logService.LogInfo($"Profile mode is mpa mode , should not set exempted host list");
                return new List<string>();
            }
            List<string> hosts = new List<string>();

            // The active web probe host is added whenever one is set.
            var webprobeHost = DeviceManager.GetInstance.ActiveWebProbeHost;
            if (!string.IsNullOrEmpty(webprobeHost))
            {
                hosts.Add(webprobeHost);
            }

            // Reads _deviceStatus, so callers that need the new portal state store the device
            // status before calling.
            if (_deviceStatus.NetworkStatus.IsCaptivePortal && 
                configuration.ts.connection_profile?.failure_mode?.Equals("closed") == true)
            {
                _logService.LogInfo($"In captive portal and fail close configured");
                foreach (var webProbe in DeviceManager.GetInstance.ListActiveWebProbe)
                {
                    {
                        var host = GetHostFromUrlOrRoute(webProbe.Item1);
                        if (host is not null && !hosts.Contains(host))
                        {
                            hosts.Add(host);
                        }
                    }
                }
            }

            // Only policy entries are not checked for duplicates, so a host listed twice is
            // resolved twice.
            foreach (string url in configuration.ts.connection_profile.routing.exempted_networks)
            {
                var host = GetHostFromUrlOrRoute(url);
                if (host is not null)
                {
                    hosts.Add(host);
                }

            }
            _logService.LogInfo($"CreateExemptedHostList hosts {string.Join(",", hosts)}");

            return hosts;
        }

        /// <summary>
        /// A peer gets the default route only outside mpa-only mode and when traffic steering may
        /// start on the current network with the current status.
        /// </summary>
        private bool IsNeedAddDefaultRoute()
        {
            return !IsMpaOnlyMode(_configurationState) &&
                   CanStartTSTunnel(_deviceStatus.NetworkStatus.IsTrustedNetwork);
        }


        /// <summary>
        /// Returns the index of the first peer with an allowed IP that contains the default-route
        /// prefix, or 0 when none has one.
        /// </summary>
        private static int GetPrimaryTrafficSteeringTunnel(TunnelConfig config)
        {
            for (int i = 0; i < config.Peers.Count; i++)
            {
                foreach (var allowedip in config.Peers[i].AllowedIPs)
                {
                    if (allowedip.Contains(ALLOWED_IP_DEFAULT_ROUTE))
                    {
                        return i;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns the first peer, in peer order, whose endpoint matches the public IP of an active
        /// probe, or 0 when none matches.
        /// </summary>
        private static int GetPrimaryMpaTunnel(TunnelConfig config, Models.ProbeState probeState)
        {
            for (int i = 0; i < config.Peers.Count; i++)
            {
                var peer = config.Peers[i];

                foreach (var probe in probeState.Probes)
                {
                    // Matching uses the probe's public_ip against the endpoint host, which
                    // CreatePeersFromWireguardConfigs sets to the server's public_ip.
                    if (probe.Destination.public_ip.Equals(peer.Endpoint.Host) && probe.IsActive)
                    {
                        return i;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// The peer holding the default route comes first. Without one, for example on a paused or
        /// mpa-only tunnel, the first peer with an active probe is primary, and peer 0 when none is
        /// active.
        /// </summary>
        private static int GetPrimaryTunnel(TunnelConfig config, Models.ProbeState probeState)
        {
            for (int i = 0; i < config.Peers.Count; i++)
            {
                foreach (var allowedip in config.Peers[i].AllowedIPs)
                {
                    if (allowedip.Contains(ALLOWED_IP_DEFAULT_ROUTE))
                    {
                        return i;
                    }
                }
            }

            // For example, with no default route and probes active for peers 1 and 2, peer 1 is
            // returned.
            return GetPrimaryMpaTunnel(config, probeState);
        }

        /// <summary>
        /// Restores IPv6 and clears the routes the service added, but only when a tunnel is
        /// recorded. Exceptions are logged instead of thrown.
        /// </summary>
        public void Cleanup()
        {
            try
            {
                // With no active or paused entry the system settings are left alone.
                if (EnabledTunnelCount() > 0)
                {
                    _tunnelService.RestoreIPv6();
                    TunnelService.ClearAllAddedRoutes();
                }
            }
            catch (Exception e)
            {
                _logService.LogError($"Cleanup Exception {e.ToString()}");
            }
        }

        /// <summary>
        /// Clones the policy and builds a new KeyPair object from the source's public and private
        /// keys. A null key pair stays null.
        /// </summary>
        private static Models.Configuration CopyConfiguration(Models.Configuration configuration)
        {
            Models.Configuration configurationCopy = configuration.Clone();

            // The key pair is set again after Clone, so the copy never shares the KeyPair object
            // with the source.
            configurationCopy._keyPair = configuration._keyPair is null ? null : new TunnelConfig.KeyPair(configuration._keyPair.PublicKey, configuration._keyPair.PrivateKey);

            return configurationCopy;
        }

        /// <summary>
        /// Measures the time since the previous poll tick. A gap over five minutes publishes WAKE
        /// and asks for an adapter reset when a tunnel is recorded. A gap over ten seconds only
        /// publishes ACTION_UPDATE_AUTH_TIMER.
        /// </summary>
        private void CheckWakeFromSleep()
        {
            var lastTime = _lastSleepCheck;
            _lastSleepCheck = DateTime.Now;

            var delta = DateTime.Now - lastTime;
            // For example, a 400 s gap takes the WAKE branch, a 15 s gap the timer branch, and a
            // normal 1 s gap neither.
            if ((int)(delta.TotalSeconds) > WAKE_FROM_SLEEP_TIME_DELTA_FIVE_MIN)
            {
                _logService.LogInfo($"Wake from sleep more than 5 minutes detected. Last check was {_lastSleepCheck.ToUniversalTime().ToString()}. Delta = {(int)(delta.TotalSeconds)}");

                // ResetAdapter is consumed by the next StartTunnel update as TunnelReset, and
                // FailoverTunnel lets a reset through even when all probes are down.
                if (EnabledTunnelCount() > 0)
                {
                    // on network adapter occasionally we lose the VPN server IPs and have trouble reinjecting
                    _tunnelState.Info.ResetAdapter = true;
                }

                PubSub.PubSubEventArgs<Models.Tunnel> eventMessage = new PubSub.PubSubEventArgs<Models.Tunnel>(_tunnelState, "WAKE");

                Publish<PubSub.PubSubEventArgs<Models.Tunnel>>(eventMessage);
            }
            else if ((int)(delta.TotalSeconds) > WAKE_FROM_SLEEP_TIME_DELTA_TEN_SEC)
            {
                // update the authentication timer since the system time jumped
                _logService.LogInfo($"Wake from sleep more than 10s detected. Last check was {_lastSleepCheck.ToUniversalTime().ToString()}. Delta = {(int)(delta.TotalSeconds)}");

                // A gap between ten seconds and five minutes only asks for the authentication
                // timer to be refreshed. The tunnel itself is not touched.
                PubSub.PubSubEventArgs<Models.Tunnel> eventMessage = new PubSub.PubSubEventArgs<Models.Tunnel>(_tunnelState, "ACTION_UPDATE_AUTH_TIMER");
                Publish<PubSub.PubSubEventArgs<Models.Tunnel>>(eventMessage);
            }
        }

        /// <summary>
        /// Private access is available for an mpa profile, or for an "all" profile when the
        /// authentication state enables it. A null policy or profile mode gives false.
        /// </summary>
        private static bool IsMpaModeAvailable(Models.Configuration configuration, Models.Authentication authentication)
        {
            if (configuration != null && configuration.ts.connection_profile.profile_mode is not null)
            {
                if (configuration.ts.connection_profile.profile_mode.Equals(Models.ProfileModeType.mpa.ToString()))
                {
                    return true;
                }
                else if (configuration.ts.connection_profile.profile_mode.Equals(Models.ProfileModeType.all.ToString()) &&
                    authentication != null && authentication.mpa_state_info.mpa_enable)
                {
                    // For "all", a null authentication gives false.
                    return true;
                }

            }

            return false;
        }

        /// <summary>
        /// True for an mpa profile, and also for an "all" profile while the device is on a trusted
        /// network whose settings disable traffic steering. In that case only private access can
        /// run.
        /// </summary>
        private bool IsMpaOnlyMode(Models.Configuration configuration)
        {
            if (configuration != null && configuration.ts.connection_profile.profile_mode is not null)
            {
                if (configuration.ts.connection_profile.profile_mode.Equals(Models.ProfileModeType.mpa.ToString()))
                {
                    return true;
                }
            }

            // This second case depends on the device status at the time of the call, so the same
            // policy can switch in and out of mpa-only as the network changes.
            if (configuration != null && configuration.ts.connection_profile.profile_mode is not null)
            {
                if (configuration.ts.connection_profile.profile_mode.Equals(Models.ProfileModeType.all.ToString()) &&
                    configuration.ts.connection_profile.trusted_network_settings.disable_capability.traffic_steering &&
                    _deviceStatus.NetworkStatus.IsTrustedNetwork)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True only for the "all" profile. A null policy or profile mode gives false.
        /// </summary>
        private static bool IsCombinedMode(Models.Configuration configuration)
        {
            if (configuration is not null && configuration.ts.connection_profile.profile_mode is not null)
            {
                if (configuration.ts.connection_profile.profile_mode.Equals(Models.ProfileModeType.all.ToString()))
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Checks dot-separated labels of 1 to 63 letters, digits or hyphens. The hyphen
        /// lookarounds apply only at the very start and at the end of the first label. For example,
        /// "a-b.example" matches and "-a.example" does not.
        /// </summary>
        public static bool IsValidHostname(string hostname)
        {
            // The pattern sets no overall length limit and accepts a name without dots.
            string hostnamePattern = @"^(?!-)[A-Za-z0-9-]{1,63}(?<!-)(\.[A-Za-z0-9-]{1,63})*$";

            // Use Regex.IsMatch to check if the hostname matches the pattern
            return Regex.IsMatch(hostname, hostnamePattern);
        }
        /// <summary>
        /// Accepts whatever IPAddress.TryParse parses, which includes IPv6 text and some shortened
        /// IPv4 forms.
        /// </summary>
        public static bool IsValidIPv4(string ipAddressString)
        {
            if (!IPAddress.TryParse(ipAddressString, out IPAddress address))
            {
                return false;
            }

            return true;
        }

        // Checks if the given string is an IPv4 address or a CIDR IP address range

        public static bool IsValidIPv4CidrOrIpv4(string input)
        {
            string[] parts = input.Split('/');
            // Any count other than two goes to the plain address check, so a text with two slashes
            // fails there.
            if (parts.Length != 2)
            {
                return IsValidIPv4(input);
            }

            string ipAddressString = parts[0];
            string maskString = parts[1];

            if (IsValidIPv4(ipAddressString))
            {
                if (!int.TryParse(maskString, out int maskLength) || maskLength < 0 || maskLength > 32)
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reports a change when either snapshot is null, when the app counts differ, or when some
        /// app in the new data is missing from the old one or has a different flow state or
        /// destinations.
        /// </summary>
        private static bool IsFlowChanged(Models.FlowData oldFlowData, Models.FlowData newFlowData)
        {
            // A missing snapshot on either side counts as a change, so the first flow event is
            // always taken.
            if(oldFlowData is null || newFlowData is null)
            {
                return true;
            }

            // With equal counts, a removed app means another app is new, so the loop below still
            // finds the change.
            if(oldFlowData.applicationFlowInfo.Count != newFlowData.applicationFlowInfo.Count)
            {
                return true;
            }

            // ToList takes snapshots, so the loops run over fixed copies.
            foreach (var applicationNewEntry in newFlowData.applicationFlowInfo.ToList())
            {
                var newId = applicationNewEntry.Key;
                var newAppFlow = applicationNewEntry.Value;
                var isFound = false;
                foreach (var applicationOldEntry in oldFlowData.applicationFlowInfo.ToList())
                {
                    if (applicationOldEntry.Key == newId)
                    {
                        isFound = true;
                        var oldAppFlow = applicationOldEntry.Value;
                        if(newAppFlow.FlowState != oldAppFlow.FlowState || oldAppFlow.IsDestinationChanged(newAppFlow.DestinationDetails))
                        {
                            // flow has change
                            return true;
                        }
                    }
                }

                // For example, if the old apps are {A, B} and the new ones {A, C}, C is not found
                // and a change is reported.
                if(!isFound)
                {
                    // new added 
                    return true;
                }
            }

            // no flow changed detected
            return false;
        }

        /// <summary>
        /// True when any app flow other than the one with the fixed identifier below is connected
        /// or connecting. Null flow data gives false.
        /// </summary>
        private static bool ExistOneAppConnected(Models.FlowData flowData)
        {
            if (flowData is null)
            {
                return false;
            }

            // A snapshot is walked, so concurrent changes to the dictionary do not affect this
            // loop.
            foreach (var applicationEntry in flowData.applicationFlowInfo.ToList())
            {
                var appFlow = applicationEntry.Value;
                // Watch flow means ssl interception or private access are not enabled, in this case public destinations will go to mpa tunnel
                // if users enable ssl interception and private access apis to redirect traffic, watch flows will be gone
                // only check private access flow
                if(!appFlow.ApplicationId.Equals("B3F34B03-75D6-4ABB-8677-B15FE38DBB75"))
                {
                    // Flows still connecting count too, so the tunnel can start before an app
                    // finishes connecting.
                    if (appFlow.FlowState == Models.FlowState.connected ||
                        appFlow.FlowState == Models.FlowState.connecting)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public static bool IsValidIPv4Range(string ipv4Range)
        {
            if (ipv4Range.Contains('-'))
            {
                // Split on every hyphen, so a third part makes the count check fail.
                string[] parts = ipv4Range.Split('-');
                if (parts.Length == 2)
                {
                    foreach (string ipAddressString in parts)
                    {
                        if (!IsValidIPv4CidrOrIpv4(ipAddressString))
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps carrier NAT bookkeeping in step with the policy. A first policy reserves the
        /// client address and every server tunnel address. Later, a new client address frees the
        /// old one and reserves the new one, and a changed server list frees all old server
        /// addresses and reserves all new ones. Failures are only logged.
        /// </summary>
        private void UpdateAllocatedCnat(Models.Configuration configuration, Models.Configuration previous)
        {
            _logService.LogInfo("UpdateAllocatedCnat");

            // Each address is passed twice; what the two arguments and the false flag mean is
            // decided in TunnelService.
            if (previous is null)
            {
                // need to allocate new cnat
                if (!TunnelService.GetInstance.TryAllocateCnatAddress(configuration.client_ip, configuration.client_ip, false))
                {
                    _logService.LogError($"Failed to allocate client ip {configuration.client_ip}");
                }

                foreach (var wg in configuration.ts?.wireguard ?? Enumerable.Empty<Models.Wireguard>())
                {
                    if (!TunnelService.GetInstance.TryAllocateCnatAddress(wg.ip, wg.ip, false))
                    {
                        _logService.LogError($"Failed to allocate wg server ip {wg.ip}");
                    }
                }

                return;
            }


            if (!configuration.client_ip.Equals(previous.client_ip))
            {
                TunnelService.GetInstance.FreeCnatAddress(previous.client_ip);

                if (!TunnelService.GetInstance.TryAllocateCnatAddress(configuration.client_ip, configuration.client_ip, false))
                {
                    _logService.LogError($"Failed to allocate client ip {configuration.client_ip}");
                }
            }

            // The same order-insensitive comparison as for tunnel changes, so a reordered server
            // list keeps its reservations.
            if (WireguardChanged(previous.ts.wireguard, configuration.ts.wireguard))
            {
                foreach (var wg in previous.ts?.wireguard ?? Enumerable.Empty<Models.Wireguard>())
                {
                    TunnelService.GetInstance.FreeCnatAddress(wg.ip);
                }

                foreach (var wg in configuration.ts?.wireguard ?? Enumerable.Empty<Models.Wireguard>())
                {
                    if (!TunnelService.GetInstance.TryAllocateCnatAddress(wg.ip, wg.ip, false))
                    {
                        _logService.LogError($"Failed to allocate wg server ip {wg.ip}");
                    }
                }
            }
        }
    }
    #endregion
}
