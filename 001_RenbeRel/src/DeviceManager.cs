/*
 * Tracks whether the device has a network, reachable internet, a captive portal and a trusted
 * network, and publishes a DeviceStatus snapshot whenever one of these changes. Tamper-proof
 * start, trusted-network config updates, power resume, network availability changes and proxy
 * client changes each launch CheckChanges on a background task, and all but the proxy-change path
 * first cancel the token source of the previous check. CheckChanges, the poll rounds and
 * probe-failure handling share _deviceState and _pollTimerRunning and take turns through a
 * one-slot semaphore. While the network is up without internet, or a captive portal is detected, a
 * poll loop repeats the portal probe every five seconds until that no longer holds. The class also
 * finds the direct interface's IPv4 address and MTU, refreshes them on each network change and
 * publishes a default-route or MTU change event when the address moves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Microsoft.Win32;
using RenbeRel.Models;
using RenbeRel.Services.CaptivePortal;
using RenbeRel.Services.Logging;
using RenbeRel.Services.Network;
using RenbeRel.Services.PowerMode;
using RenbeRel.Services.RegistryUtils;
using RenbeRel.Services;
using static RenbeRel.Models.DeviceStatus;
using RenbeRel.Services.TrustNetworkDetector;
using RenbeRel.Services.Tunnel;

namespace RenbeRel
{
    /// <summary>
    /// Turns pub-sub events on configuration, probes, authentication and tamper-proof, plus network
    /// and power notifications, into published DeviceStatus snapshots; subscribers always receive
    /// Clone() results, never _deviceState itself.
    /// </summary>
    public sealed class DeviceManager : ControllerBase<DeviceManager>
    {
        #region Members
        /// <summary>
        /// Seconds allowed for one captive portal check, passed as new TimeSpan(0, 0, 10) on every
        /// call to IsCaptivePortal.
        /// </summary>
        private const int INTERNET_CONNECTIVITY_TIMEOUT = 10;
        /// <summary>
        /// Seconds between poll rounds; StartInternetConnectivityPolling multiplies it by 1000, so
        /// each round waits 5000 ms.
        /// </summary>
        private const int INTERNET_CONNECTIVITY_POLL_TIMER = 5;
        /// <summary>
        /// Each tuple holds a probe URL and the content expected from it; the whole list goes to
        /// the captive portal service on every check.
        /// </summary>
        private List<Tuple<string, string>> _listActiveWebProbe = new List<Tuple<string, string>>();
        /// <summary>
        /// Holds the registry host alone, without path or scheme, and stays empty when the registry
        /// has no probe host.
        /// </summary>
        private string _activeWebProbeHost = string.Empty;         //  remote
        /// <summary>
        /// Filled lazily by the properties below and refreshed on each network change; null means
        /// no non-loopback IPv4 address was found on the direct interface.
        /// </summary>
        private string _localInterfaceAddress;                      //  address on local interface
        /// <summary>
        /// Zero only before the first lookup, since a failed lookup yields 1500; the MTU change
        /// test relies on zero meaning unknown.
        /// </summary>
        private uint _localInterfaceMtu;                            //  mtu on local interface

        /// <summary>
        /// Replaced by Initialize and by a ConfigUpdate whose settings serialize differently; every
        /// CheckChanges passes the current value to the trust check.
        /// </summary>
        private TrustedNetworkSettings _trustedNetworkSettings = new TrustedNetworkSettings();
        private readonly TrustNetworkService _trustNetworkService = new TrustNetworkService(null);
        /// <summary>
        /// Rebuilt by ProxyClientChanged so that checks started afterwards use the new HTTP
        /// clients.
        /// </summary>
        private ICaptivePortalService _captivePortalService = new CaptivePortalService(HttpService.GetInstance.HttpClientForCaptivePortal, HttpService.GetInstance.HttpProxySpcialClient);

        private readonly IRegistryService _registryService = new RegistryService();
        /// <summary>
        /// Allows one holder at a time, so CheckChanges, poll rounds and probe-failure handling
        /// never read or write _deviceState or _pollTimerRunning at once.
        /// </summary>
        private readonly SemaphoreSlim _captivePortalAsyncLock = new SemaphoreSlim(1, 1);
        private readonly ILogService _logService = LogService.GetInstance;
        /// <summary>
        /// Last known status; each check compares fresh results against its NetworkStatus and
        /// replaces the whole NetworkStatus when anything differs.
        /// </summary>
        private DeviceStatus _deviceState;
        /// <summary>
        /// Belongs to the latest CheckChanges; a new trigger cancels and disposes it, and the
        /// superseded check returns without publishing once it sees the cancellation.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Belongs to the running poll loop; StartInternetConnectivityPolling cancels it before
        /// starting a replacement.
        /// </summary>
        private CancellationTokenSource _pollTimerCancellationTokenSource;
        /// <summary>
        /// Set to true before a poll loop starts and back to false when a poll round finds polling
        /// no longer needed, which lets a later trigger start a new loop.
        /// </summary>
        private bool _pollTimerRunning = false;

        #endregion
        #region Properties
        public List<Tuple<string, string>> ListActiveWebProbe
        {
            get { return _listActiveWebProbe; }
        }
        public string ActiveWebProbeHost
        {
            get { return _activeWebProbeHost; }
        }
        public string LocalInterfaceAddress
        {
            get 
            { 
                // The lookup repeats on every access while it keeps finding no address.
                if(_localInterfaceAddress == null)
                {
                    (_localInterfaceAddress, _localInterfaceMtu) = GetLocalIPv4AddressAndMtu();
                }
                return _localInterfaceAddress;
            }
        }
        public uint LocalInterfaceMtu
        {
            get
            {
                // Also re-resolves when the MTU is still zero, so the first read never returns
                // zero: a failed lookup yields 1500.
                if (_localInterfaceAddress == null || _localInterfaceMtu == 0)
                {
                    (_localInterfaceAddress, _localInterfaceMtu) = GetLocalIPv4AddressAndMtu();
                }
                return _localInterfaceMtu;
            }
        }
        public string TunnelBypassInterfaceAddress
        {
            get
            {
                if (_localInterfaceAddress == null)
                {
                    (_localInterfaceAddress, _localInterfaceMtu) = GetLocalIPv4AddressAndMtu();
                }
                // The direct address is handed out only while the tunnel interface is up;
                // otherwise the result is null even when an address is known.
                if(TunnelService.IsTunnelInterfaceUp(out uint _))
                {
                    return _localInterfaceAddress;
                }

                return null;
            }
        }
        #endregion
        /// <summary>
        /// Constructor.
        /// </summary>
        private DeviceManager()
        {
            // Only this constructor builds the probe list, so the registry probe values are read
            // once per instance.
            GetArgumentToCheckCaptivePortal();
            // A proxy client change rebuilds the captive portal service and starts a fresh check.
            HttpService.GetInstance.ProxyClientChanged += ProxyClientChanged;
        }

        /// <summary>
        /// Initialize device state.
        /// </summary>
        private void Initialize()
        {
            // The stored configuration's settings apply until a ConfigUpdate changes them.
            _trustedNetworkSettings = StateStore.GetInstance.ConfigurationData?.ts?.connection_profile?.trusted_network_settings ?? _trustedNetworkSettings;

            // With no stored status, internet availability is assumed to match network
            // availability until the first check compares real probe results against it.
            if (StateStore.GetInstance.DeviceStatusData == null)
            {
                _deviceState = new DeviceStatus();
                _deviceState.NetworkStatus.NetworkAvailable = NetworkService.GetInstance.IsNetworkAvailable();
                _deviceState.NetworkStatus.IsTrustedNetwork = false;
                _deviceState.NetworkStatus.IsCaptivePortal = false;
                _deviceState.NetworkStatus.IsInternetAvailable = _deviceState.NetworkStatus.NetworkAvailable;
            }
            else
            {
                _deviceState = StateStore.GetInstance.DeviceStatusData?.Clone();
            }
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        ///
        /// <param name="restart">
        /// (Optional) True to restart.
        /// </param>
        public override void StartProcessing(bool restart = false)
        {
            // The base class runs first, before any subscription or state set-up here.
            base.StartProcessing(restart);

            Subscribe(typeof(Configuration));
            Subscribe(typeof(ProbeState));
            Subscribe(typeof(Authentication));
            Subscribe(typeof(TamperProof));

            // These notifications arrive outside pub-sub and each restarts the connectivity check.
            NetworkService.GetInstance.AvailabilityChanged += NetworkStatusChangedHandler;
            PowerModeService.GetInstance.PowerModeStateChanged += PowerModeChangedHandler;

            // On a restart the existing _deviceState and settings are kept, so later checks still
            // report changes against the last published state.
            if (!restart)
            {
                Initialize();
            }

            // Readiness is published only after the state exists, since handlers triggered by
            // later events read _deviceState.
            PublishControllerReady();
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public override void StopProcessing()
        {
            base.StopProcessing();

            // Only the pub-sub topics are removed here; the network and power handlers attached in
            // StartProcessing stay attached.
            UnSubscribe(typeof(Configuration));
            UnSubscribe(typeof(ProbeState));
            UnSubscribe(typeof(Authentication));
            UnSubscribe(typeof(TamperProof));
        }

        /// <summary>
        /// Handles the tamper proof event.
        /// </summary>
        ///
        /// <param name="e">
        /// The e.
        /// </param>
        ///
        /// <returns>
        /// A Task.
        /// </returns>
        protected override Task HandleTamperProofEvent(PubSubEventArgs<TamperProof> e)
        {
            _logService.LogInfo($"Device Handle event {e.Action}");

            // Both the "Start" and "DeviceManager" actions trigger the first publication and
            // check; every other action is only logged.
            if ( e.Action.Equals("Start") || e.Action.Equals("DeviceManager"))
            {
                Start();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Starts the processing.
        /// </summary>
        ///
        private void Start()
        {
            // Publishing the current state first gives subscribers a baseline; CheckChanges then
            // publishes only when a probed value differs from it.
            PubSubEventArgs<DeviceStatus> deviceStateEventArgs = new PubSubEventArgs<DeviceStatus>(_deviceState.Clone());
            
            // The published object is a clone, so later edits to _deviceState do not reach what
            // subscribers hold.
            Publish(deviceStateEventArgs);

            _cancellationTokenSource = new CancellationTokenSource();
            // The token is taken here rather than in the task, so an event that cancels and
            // replaces the source before the task runs can neither hand this check its own token
            // nor a disposed source.
            CancellationToken cancellationToken = _cancellationTokenSource.Token;
            Task.Run(() => CheckChanges(cancellationToken));
        }

        /// <summary>
        /// Handles the configuration event.
        /// </summary>
        ///
        /// <param name="e">
        /// The e.
        /// </param>
        ///
        protected override Task HandleConfigurationEvent(PubSubEventArgs<Configuration> e)
        {
            // Only a ConfigUpdate whose trusted network settings differ restarts the check,
            // because those settings are the only configuration CheckChanges reads.
            if (e.Action.Equals("ConfigUpdate"))
            {
                if(TrustedNetworkSettingsChanged(_trustedNetworkSettings, e.State.ts.connection_profile.trusted_network_settings))
                {
                    _logService.LogInfo($"Trust network settings changed");
                    _trustedNetworkSettings = e.State.ts.connection_profile.trusted_network_settings;

                    // The older check is cancelled so that results computed with the old settings
                    // are not published over the new ones.
                    if (_cancellationTokenSource != null)
                    {
                        _cancellationTokenSource.Cancel();
                        _cancellationTokenSource.Dispose();
                    }

                    _cancellationTokenSource = new CancellationTokenSource();
                    CancellationToken cancellationToken = _cancellationTokenSource.Token;
                    Task.Run(() => CheckChanges(cancellationToken));
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Handles the authentication event.
        /// </summary>
        ///
        /// <param name="e">
        /// The e.
        /// </param>
        ///
        protected override Task HandleAuthenticationEvent(PubSubEventArgs<Authentication> e)
        {
            // These actions return before _deviceState is touched or anything is published.
            if (e.Action.Equals(Constants.ACTION_RESTART_UI) || e.Action.Equals(Constants.EVENT_ACTION_AUTH_EXTEND_CURRENT_SESSION) ||
                e.Action.Equals(Constants.EVENT_ACTION_AUTH_DATA_NOTIFY) ||
                e.Action.Equals(Constants.EVENT_ACTION_AUTH_EXTEND_SINGLE_SESSION) ||
                e.Action.Equals(Constants.EVENT_ACTION_AUTH_EXTEND_ALLSESSION))
            {
                // Ignore certain events
                return Task.CompletedTask;
            }

            // ActionChanged is set to None so that subscribers can tell this resend of unchanged
            // values from a detected change.
            if (e.State.State == Constants.AUTH_STATE_AUTHENTICATED)
            {
                // Authentication changed need to forcibly sent notification
                DeviceStatus.NetworkInfo networkStatus = new DeviceStatus.NetworkInfo
                {
                    IsInternetAvailable = _deviceState.NetworkStatus.IsInternetAvailable,
                    IsCaptivePortal = _deviceState.NetworkStatus.IsCaptivePortal,
                    NetworkAvailable = _deviceState.NetworkStatus.NetworkAvailable,
                    IsTrustedNetwork = _deviceState.NetworkStatus.IsTrustedNetwork,
                    ActionChanged = DeviceStatus.ActionChanged.None
                };
                _deviceState.NetworkStatus = networkStatus;

                PubSubEventArgs<DeviceStatus> deviceStateEventArgs = new PubSubEventArgs<DeviceStatus>(_deviceState.Clone());
                Publish(deviceStateEventArgs);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Power Mode Changed Event handler.
        /// </summary>
        ///
        /// <param name="sender">
        /// Source of the event.
        /// </param>
        /// <param name="e">
        /// Power Mode Changed Event information.
        /// </param>
        ///
        private void PowerModeChangedHandler(object sender, PowerModeChangedEventArgs e)
        {
            _logService.LogInfo($"Power mode changed. Status: {e.Mode}");
            // Only a resume restarts the check, cancelling any check still in flight; other power
            // modes are only logged.
            if (e.Mode == PowerModes.Resume)
            {
                if (_cancellationTokenSource != null)
                {
                    _cancellationTokenSource.Cancel();
                    _cancellationTokenSource.Dispose();
                }

                _cancellationTokenSource = new CancellationTokenSource();
                CancellationToken cancellationToken = _cancellationTokenSource.Token;
                Task.Run(() => CheckChanges(cancellationToken));
            }
        }

        /// <summary>
        /// Network status changed.
        /// </summary>
        private void NetworkStatusChangedHandler(object sender, NetworkStatusChangedEventArgs e)
        {
            _logService.LogInfo($"NetworkStatusChangedHandler network available: {e.IsAvailable}");
            // Every interface is logged before the direct interface is looked up again, for
            // diagnosing route changes.
            DumpAllNetworkInterfaces();

            // The previous address and MTU are kept to decide below whether the default route
            // moved.
            string oldInterfaceAddress = _localInterfaceAddress;
            uint oldInterfaceMtu = _localInterfaceMtu;
            (_localInterfaceAddress, _localInterfaceMtu) = GetLocalIPv4AddressAndMtu();
            if ((string.IsNullOrEmpty(oldInterfaceAddress) && !string.IsNullOrEmpty(_localInterfaceAddress)) ||
                (!string.IsNullOrEmpty(oldInterfaceAddress) && string.IsNullOrEmpty(_localInterfaceAddress)) ||
                (!string.IsNullOrEmpty(oldInterfaceAddress) && !string.IsNullOrEmpty(_localInterfaceAddress) && !_localInterfaceAddress.Equals(oldInterfaceAddress)))
            {
                _logService.LogInfo("default route for direct interface has changed");
                TunnelService.GetInstance.RoutePrint();
                //
                //  Tell the tunnel service this has occurred or send a devicemanager event for that
                //
                DeviceStatus deviceStatusClone = new DeviceStatus 
                {
                    NetworkStatus = _deviceState.Clone().NetworkStatus
                };
                deviceStatusClone.NetworkStatus.ActionChanged = ActionChanged.DefaultRouteChange;
                // The MTU flag is added only when the old MTU was known, e.g. 1500 to 1400 adds
                // MtuChange, while 0 to 1400 adds nothing.
                if (oldInterfaceMtu != 0 && oldInterfaceMtu != _localInterfaceMtu)
                {
                    //  Mtu changed as well
                    deviceStatusClone.NetworkStatus.ActionChanged |= ActionChanged.MtuChange;
                }

                PubSubEventArgs<DeviceStatus> deviceStateEventArgs = new PubSubEventArgs<DeviceStatus>(deviceStatusClone);
                Publish(deviceStateEventArgs);
            }
            //  Make sure that even if unchanged, start the checking
            if (_cancellationTokenSource != null)
            {
                _logService.LogInfo("NetworkStatusChangedHandler cancel existing");
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
            }

            _cancellationTokenSource = new CancellationTokenSource();
            CancellationToken cancellationToken = _cancellationTokenSource.Token;
            Task.Run(() => CheckChanges(cancellationToken));
        }

        /// <summary>
        /// Handles the probe event.
        /// </summary>
        ///
        /// <param name="e">
        /// The e.
        /// </param>
        ///
        protected override async Task HandleProbeEvent(PubSubEventArgs<ProbeState> e)
        {
            // Polling starts under the lock so that the test and set of _pollTimerRunning cannot
            // interleave with CheckChanges or a poll round doing the same.
            if (e.Action == Constants.EVENT_ACTION_PROBE_FAILED)
            {
                await _captivePortalAsyncLock.WaitAsync();
                try
                {
                    if (!_pollTimerRunning)
                    {
                        _pollTimerRunning = true;
                        StartInternetConnectivityPolling();
                    }
                }
                finally
                {
                    _captivePortalAsyncLock.Release();
                }
            }
        }

        #region Helper methods
        /// <summary>
        /// Event handler. Called by ProxyClient for register changed events.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ProxyClientChanged(object sender, EventArgs e)
        {
            _logService.LogInfo($"Proxy client changed, update captive portal service");
            _captivePortalService = new CaptivePortalService(HttpService.GetInstance.HttpClientForCaptivePortal, HttpService.GetInstance.HttpProxySpcialClient);
            // Before any check has made a token source, this check runs without one.
            Task.Run(() => CheckChanges(_cancellationTokenSource?.Token ?? CancellationToken.None));
        }

        /// <summary>
        /// Gets the command line arguments for captive portal detection
        /// </summary>
        private void GetArgumentToCheckCaptivePortal()
        {
            // The list is rebuilt in order. The NLA registry probe (host/path with expected
            // content) comes first when configured, then fixed public probes, then the
            // authentication server when one is named.
            _listActiveWebProbe = new List<Tuple<string, string>>();

            // Read before the list is built; it decides whether the authentication server becomes
            // the last probe.
            string authServer = Service.Options.AuthenticationServer;
            string activeProbeHost = _registryService.LoadFromRegistry(Constants.CAPTIVE_PORTAL_REGISTRY_HIVE_NLASVC, Constants.REGISTRY_KEY_NLASVC_ACTIVE_WEB_PROBE_HOST);
            if (!string.IsNullOrEmpty(activeProbeHost))
            {
                _activeWebProbeHost = activeProbeHost;
                string probePath = _registryService.LoadFromRegistry(Constants.CAPTIVE_PORTAL_REGISTRY_HIVE_NLASVC, Constants.REGISTRY_KEY_NLASVC_ACTIVE_WEB_PROBE_PATH);
                // The registry path is joined with a slash, so host h and path p give "h/p", and
                // an empty path leaves "h/".
                activeProbeHost = activeProbeHost + "/" + probePath;

                if (!activeProbeHost.Contains("http", StringComparison.CurrentCultureIgnoreCase))
                {
                    activeProbeHost = "http://" + activeProbeHost;
                }

                // The expected content for the registry probe may be empty, like the second fixed
                // probe below.
                string activeProbeContent = _registryService.LoadFromRegistry(Constants.CAPTIVE_PORTAL_REGISTRY_HIVE_NLASVC, Constants.REGISTRY_KEY_NLASVC_ACTIVE_WEB_PROBE_CONTENT);
                _listActiveWebProbe.Add(new Tuple<string, string>(activeProbeHost, activeProbeContent));
            }

            // Two fixed probes follow; the first expects the text "Success" and the second expects
            // empty content.
            _listActiveWebProbe.Add(new Tuple<string, string>("http://captive.apple.com", "Success"));
            _listActiveWebProbe.Add(new Tuple<string, string>("http://www.gstatic.com/generate_204", string.Empty));

            // Without -a there is no authentication server to probe: a probe of no address fails
            // at once and, read as open internet, would outweigh a portal that the others find.
            if (!string.IsNullOrEmpty(authServer))
            {
                // The authentication server is probed last with its own expected marker text.
                _listActiveWebProbe.Add(new Tuple<string, string>(authServer, "Sytevik Security"));
            }
        }

        /// <summary>
        /// Check for device connectivity changes
        /// </summary>
        ///
        /// <param name="cancellationToken">
        /// The cancellation token.
        /// </param>
        ///
        private async Task CheckChanges(CancellationToken cancellationToken)
        {
            // A check cancelled before it queues returns without ever taking the lock.
            if (cancellationToken.IsCancellationRequested)
            {
                _logService.LogInfo("CheckChanges cancelled at start");
                return;
            }

            DeviceStatus.ActionChanged actionChanged = DeviceStatus.ActionChanged.None;
            // The wait ignores cancellation, so a check cancelled while queued still takes its
            // turn; the later cancellation tests make it leave without changing state.
            await _captivePortalAsyncLock.WaitAsync(CancellationToken.None);

            Task<bool> trustedNetworkResult;
            Task<bool?> captivePortalResult;
            try
            {
                bool isNetworkAvailable = NetworkService.GetInstance.IsNetworkAvailable();
                // The trust check and the portal probe run at the same time and share the token;
                // network availability is sampled once beforehand for the comparison below.
                trustedNetworkResult = _trustNetworkService.IsConnectedToTrustNetwork(_trustedNetworkSettings, cancellationToken);
                captivePortalResult = _captivePortalService.IsCaptivePortal(_listActiveWebProbe, new TimeSpan(0, 0, INTERNET_CONNECTIVITY_TIMEOUT), cancellationToken);
                await Task.WhenAll(trustedNetworkResult, captivePortalResult);
                // A check cancelled during the probes returns before comparing, so stale results
                // never replace _deviceState; the finally block still releases the lock.
                if (cancellationToken.IsCancellationRequested)
                {
                    _logService.LogInfo("CheckChanges was cancelled");
                    return;
                }
                /* 
                 * if at first you reach nothing check again just in case. 
                 * Prevent false positives and reduce overall number of events
                 * 
                 * if first reply is null then check again
                 * when net changes if first pass detects things as no internet then it will take 10 (timeout) + 5 (poll timer) seconds to go online
                 * if we retry it will go fast
                 */
                bool internetAvailable;
                // A null probe result means no probe answered; it is retried once only while the
                // network is up, and the retry alone then decides internetAvailable.
                if (!captivePortalResult.Result.HasValue && isNetworkAvailable)
                {
                    _logService.LogInfo("Check captive timeout, check again");
                    // The retry's value is used only for HasValue; the captive portal flag below
                    // still comes from the first result, so first null then false gives internet
                    // true and portal false.
                    internetAvailable = _captivePortalService.IsCaptivePortal(_listActiveWebProbe, new TimeSpan(0, 0, INTERNET_CONNECTIVITY_TIMEOUT), cancellationToken).Result.HasValue && NetworkService.GetInstance.IsNetworkAvailable();
                    if (cancellationToken.IsCancellationRequested)
                    {
                        _logService.LogInfo("CheckChanges was cancelled during retry");
                        return;
                    }
                }
                else
                {
                    // Internet counts as available only when the probe gave any answer and the
                    // network is still up when re-read.
                    internetAvailable = captivePortalResult.Result.HasValue && NetworkService.GetInstance.IsNetworkAvailable();
                }

                // No answer is treated as no captive portal.
                bool captivePortal = captivePortalResult.Result ?? false;
                _logService.LogInfo($"Change checks done. Network Available {isNetworkAvailable} Internet Available {internetAvailable} Captive Portal {captivePortal} Trust Network {trustedNetworkResult.Result}");
                // Each probed value is compared with the last state and adds its own flag, e.g.
                // internet true to false plus portal false to true gives InternetAvailableChange |
                // CaptivePortalChange.
                if (isNetworkAvailable != _deviceState.NetworkStatus.NetworkAvailable)
                {
                    actionChanged |= DeviceStatus.ActionChanged.NetworkStatusChange;
                }

                if (internetAvailable != _deviceState.NetworkStatus.IsInternetAvailable)
                {
                    actionChanged |= DeviceStatus.ActionChanged.InternetAvailableChange;
                }

                if (trustedNetworkResult.Result != _deviceState.NetworkStatus.IsTrustedNetwork)
                {
                    actionChanged |= DeviceStatus.ActionChanged.TrustedNetworkChange;
                }

                if (captivePortal != _deviceState.NetworkStatus.IsCaptivePortal)
                {
                    actionChanged |= DeviceStatus.ActionChanged.CaptivePortalChange;
                }

                // Nothing is published when every value matches; otherwise the whole NetworkStatus
                // is replaced with the fresh values and the combined flags.
                if (actionChanged != DeviceStatus.ActionChanged.None)
                {
                    _logService.LogInfo($"Device change. Changed = {actionChanged}");

                    DeviceStatus.NetworkInfo networkStatus = new DeviceStatus.NetworkInfo
                    {
                        IsInternetAvailable = internetAvailable,
                        IsCaptivePortal = captivePortal,
                        NetworkAvailable = isNetworkAvailable,
                        IsTrustedNetwork = trustedNetworkResult.Result,
                        ActionChanged = actionChanged
                    };
                    _deviceState.NetworkStatus = networkStatus;

                    PubSubEventArgs<DeviceStatus> deviceStateEventArgs = new PubSubEventArgs<DeviceStatus>(_deviceState.Clone());
                    Publish(deviceStateEventArgs);

                    // The flag is read and set while the lock is held, so at most this path or a
                    // probe failure starts a loop for the same state.
                    if (NeedInternetConnectivityPollTimer() && !_pollTimerRunning)
                    {
                        _pollTimerRunning = true;
                        StartInternetConnectivityPolling();
                    }
                }
            }
            finally
            {
                _captivePortalAsyncLock.Release();
            }
        }

        private void StartInternetConnectivityPolling()
        {
            // The old loop is cancelled first; its Task.Delay throws and the loop exits, leaving
            // the new loop alone on the timer.
            if (_pollTimerCancellationTokenSource != null)
            {
                _pollTimerCancellationTokenSource.Cancel();
                _pollTimerCancellationTokenSource.Dispose();
            }

            _pollTimerCancellationTokenSource = new CancellationTokenSource();
            // The loop receives the source itself and reads its token on every round; 5 * 1000
            // gives a 5000 ms interval.
            Task.Run(() => InternetConnectivityPollTimer(INTERNET_CONNECTIVITY_POLL_TIMER * 1000, _pollTimerCancellationTokenSource));
        }

        private bool NeedInternetConnectivityPollTimer()
        {
            // Network availability is read live while the other two values come from _deviceState,
            // e.g. network up with internet false needs polling, and network down without a portal
            // does not.
            return (!_deviceState.NetworkStatus.IsInternetAvailable && NetworkService.GetInstance.IsNetworkAvailable()) || _deviceState.NetworkStatus.IsCaptivePortal;
        }

        /// <summary>
        /// Actual function that does IsCaptivePortal polling
        /// </summary>
        ///
        /// <param name="token">
        /// The token.
        /// </param>
        ///
        /// <returns>
        /// True if polling must go on, false if it can stop.
        /// </returns>
        private async Task<bool> CheckInternetConnectivityWithLock(CancellationToken token)
        {
            // A poll round updates only internet availability and captive portal; the network and
            // trusted-network values are carried over unchanged.
            DeviceStatus.ActionChanged actionChanged = DeviceStatus.ActionChanged.None;
            await _captivePortalAsyncLock.WaitAsync(CancellationToken.None);
            try
            {
                bool? captivePortal = await _captivePortalService.IsCaptivePortal(_listActiveWebProbe, new TimeSpan(0, 0, INTERNET_CONNECTIVITY_TIMEOUT), token);
                // A cancelled probe skips the comparison, but the need for polling is still
                // decided below from the last stored state.
                if (!token.IsCancellationRequested)
                {
                    // Same derivation as in CheckChanges, but without the retry on a null result.
                    bool internetAvailable = captivePortal.HasValue && NetworkService.GetInstance.IsNetworkAvailable();

                    bool isCaptivePortal = captivePortal ?? false;

                    if (internetAvailable != _deviceState.NetworkStatus.IsInternetAvailable)
                    {
                        actionChanged |= DeviceStatus.ActionChanged.InternetAvailableChange;
                    }

                    if (isCaptivePortal != _deviceState.NetworkStatus.IsCaptivePortal)
                    {
                        actionChanged |= DeviceStatus.ActionChanged.CaptivePortalChange;
                    }

                    if (actionChanged != DeviceStatus.ActionChanged.None)
                    {
                        DeviceStatus.NetworkInfo networkStatus = new DeviceStatus.NetworkInfo
                        {
                            IsInternetAvailable = internetAvailable,
                            IsCaptivePortal = isCaptivePortal,
                            NetworkAvailable = _deviceState.NetworkStatus.NetworkAvailable,
                            IsTrustedNetwork = _deviceState.NetworkStatus.IsTrustedNetwork,
                            ActionChanged = actionChanged
                        };
                        _deviceState.NetworkStatus = networkStatus;

                        PubSubEventArgs<DeviceStatus> deviceStateEventArgs = new PubSubEventArgs<DeviceStatus>(_deviceState.Clone());
                        Publish(deviceStateEventArgs);
                    }
                }
                // Returning false clears _pollTimerRunning under the lock, so the next
                // CheckChanges or probe failure may start a new loop.
                if(!NeedInternetConnectivityPollTimer())
                {
                    _pollTimerRunning = false;
                    return false;
                }
            }
            finally
            {
                _captivePortalAsyncLock.Release();
            }

            // True tells the loop to wait another interval and run one more round.
            return true;
        }

        /// <summary>
        /// Timer to retry captive portal detection when we have no internet connectivity
        /// </summary>
        ///
        /// <param name="interval">
        /// The polling interval in milliseconds.
        /// </param>
        /// <param name="tokenSource">
        /// The cancellation token source.
        /// </param>
        ///
        /// <returns>
        /// A Task.
        /// </returns>
        private async Task InternetConnectivityPollTimer(int interval, CancellationTokenSource tokenSource)
        {

            // The loop waits before each round, so the first recheck comes one interval after
            // polling starts.
            _logService.LogInfo("Internet connectivity poll timer running");
            while (true)
            {
                try
                {
                    await Task.Delay(interval, tokenSource.Token);
                    if (tokenSource.IsCancellationRequested)
                    {
                        _logService.LogInfo("Internet connectivity poll timer Canceled");
                        break;
                    }

                    // The loop ends when a round reports that polling is no longer needed.
                    if(!await CheckInternetConnectivityWithLock(tokenSource.Token))
                    {
                        break;
                    }

                }
                catch (OperationCanceledException ex)
                {
                    _logService.LogInfo($"Poll timer cancelled. {ex.Message}");
                    break;
                }
                catch (Exception e)
                {
                    _logService.LogError($"Exception {e}");
                    break;
                }
            }

            _logService.LogInfo("Internet connectivity poll timer exiting");
        }

        /// <summary>
        /// Gets local ip interface
        /// </summary>
        /// <returns>Return the adapter IP Address and its MTU</returns>
        private (string, uint) GetLocalIPv4AddressAndMtu()
        {
            // The interface index comes from the tunnel service; the loop looks for the IPv4
            // interface with that index.
            if (TunnelService.GetDirectInterface(out uint directIPv4InterfaceIndex))
            {
                _logService.LogInfo($"Get local ip for ipv4 interface {directIPv4InterfaceIndex}");
                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if(networkInterface.Supports(NetworkInterfaceComponent.IPv4))
                    {
                        IPInterfaceProperties ipProps = networkInterface.GetIPProperties();
                        IPv4InterfaceProperties ipv4prop = ipProps.GetIPv4Properties();
                        if(ipv4prop != null && ipv4prop.Index == directIPv4InterfaceIndex)
                        {
                            foreach (UnicastIPAddressInformation ip in ipProps.UnicastAddresses)
                            {
                                // The first non-loopback IPv4 unicast address on the matching
                                // interface is returned together with that interface's IPv4 MTU.
                                if (ip.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip.Address))
                                {
                                    //  interfaceindex fits and address is good so return it
                                    _logService.LogInfo($"Interface address {ip.Address.ToString()} mtu {ipv4prop.Mtu}");
                                    return (ip.Address.ToString(), (uint)ipv4prop.Mtu);
                                }

                            }
                        }
                    }
                }
            }
            else
            {
                _logService.LogError("Error getting direct interface, MTU will default to 1500");
            }

            // With no direct interface or no usable address the result is a null address and a
            // 1500 MTU; callers treat null as having no address.
            return (null, 1500);
        }

        /// <summary>
        /// Logs all network interfaces with their addresses and mtu
        /// </summary>
        private void DumpAllNetworkInterfaces()
        {
            // Diagnostics only: any exception is logged and swallowed, so the network change
            // handler carries on afterwards.
            try
            {
                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    IPInterfaceProperties ipProps = networkInterface.GetIPProperties();
                    if (ipProps != null)
                    {
                        if (networkInterface.Supports(NetworkInterfaceComponent.IPv6))
                        {
                            IPv6InterfaceProperties ipv6prop = ipProps.GetIPv6Properties();
                            // A missing IPv6 property set skips the whole interface, including its
                            // IPv4 line and address list.
                            if (ipv6prop == null)
                            {
                                //  Ignore invalid
                                continue;
                            }
                            _logService.LogInfo($"IPv6 interface index({ipv6prop.Index}) name({networkInterface.Name}) id({networkInterface.Id}) mtu {ipv6prop.Mtu}");
                        }
                        if(networkInterface.Supports(NetworkInterfaceComponent.IPv4))
                        {
                            IPv4InterfaceProperties ipv4prop = ipProps.GetIPv4Properties();
                            if (ipv4prop == null)
                            {
                                //  Ignore invalid
                                continue;
                            }
                            _logService.LogInfo($"IPv4 interface index({ipv4prop.Index}) name({networkInterface.Name}) id({networkInterface.Id}) mtu {ipv4prop.Mtu}");
                        }

                        // Both IPv4 and IPv6 non-loopback unicast addresses are listed.
                        foreach (UnicastIPAddressInformation ip in ipProps.UnicastAddresses)
                        {
                            if(!IPAddress.IsLoopback(ip.Address))
                            {
                                _logService.LogInfo($"Interface address {ip.Address}");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logService.LogError($"TunnelService: SetIPv6State exception {e}");
            }
        }

        /// <summary>
        /// Check if the trusted network settings were changed with the recent config update
        /// </summary>
        /// <param name="previous"></param>
        /// <param name="current"></param>
        /// <returns></returns>
        private static bool TrustedNetworkSettingsChanged(TrustedNetworkSettings previous, TrustedNetworkSettings current)
        {
            // Serializing as object uses the runtime type, and the strings are compared verbatim,
            // so any difference in a serialized value counts as a change; a null on one side only
            // serializes to "null" and differs.
            string prevTrustedNetworkSettings = JsonSerializer.Serialize<object>(previous, new JsonSerializerOptions());
            string curTrustedNetworkSettings = JsonSerializer.Serialize<object>(current, new JsonSerializerOptions());

            return !prevTrustedNetworkSettings.Equals(curTrustedNetworkSettings);
        }
        #endregion
    }
}
