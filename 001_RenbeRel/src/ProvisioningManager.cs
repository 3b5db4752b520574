/*
 * Registers this client with a provisioning server and keeps that session alive, driven by the
 * pub/sub events it subscribes to. An authentication event starts the work. When no proxy is known
 * it bootstraps one, then registers with a fresh or reused key pair plus posture details, or on a
 * continued session it resumes with the stored token. After that it runs cancellable background
 * loops that renew or allocate the client IP, poll configuration with ETags, and re-check posture,
 * and each result is published as a Configuration or RegisterResponse update. Every loop reads and
 * replaces the shared _configurationState, _authenticationState and _sessionToken fields.
 * StopPolling cancels the running loops before any new workflow starts, and StartProcessing must
 * run first so that Initialize has filled those fields.
 */
namespace RenbeRel
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Sockets;
    using System.Text.Json;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Security.Cryptography.X509Certificates;
    using RenbeRel.Models;
    using RenbeRel.Services;
    using RenbeRel.Services.ImageCache;
    using RenbeRel.Services.Logging;
    using RenbeRel.Services.Provisioning;
    using RenbeRel.Services.RegistryUtils;
    using static RenbeRel.TunnelConfig;
    using System.Management;

    /// <summary>
    /// Fields are read and written both by the subscribed handlers and by loops started with
    /// Task.Run. Only the client event list is guarded by a lock (EventLogs.GlobalLock), so
    /// maintainers adding state shared between a handler and a loop must decide on their own
    /// guarding.
    /// </summary>
    public class ProvisioningManager : ControllerBase<ProvisioningManager>
    {
        /// <summary>
        /// _apiVersion is switched to this value only when Service.Options.ApiVersion is 1. Posture
        /// checks and event uploads pass this version explicitly whatever _apiVersion holds.
        /// </summary>
        public const string DEFAULT_API_VERSION_V1 = "v1";
        public const string DEFAULT_API_VERSION_V2 = "v2";
        public const int DEFAULT_PROXY_PORT = 3129;

        /// <summary>
        /// Chooses between the v1 and v2 flows. With v2, profiles other than ts also fetch the app
        /// list and logos after register or config, and STS is rebuilt. With v1 only the
        /// configuration is published.
        /// </summary>
        private string _apiVersion = DEFAULT_API_VERSION_V2;

        /// <summary>
        /// Each source belongs to one kind of background work, and a new one is created right
        /// before that work starts. StopPolling cancels and disposes the first five sources but
        /// leaves the fields pointing at the disposed objects, which is why all cancels go through
        /// SafeCancelCancellationToken.
        /// </summary>
        private CancellationTokenSource _getConfigCancelTokenSource;
        private CancellationTokenSource _pollingCancelTokenSource;
        private CancellationTokenSource _postureCheckCancelTokenSource;
        private CancellationTokenSource _registerCancelTokenSource;
        /// <summary>
        /// IpRenewTimer and RecoverSession both run under this source, so StopPolling ends either
        /// of them.
        /// </summary>
        private CancellationTokenSource _ipRenewCancelTokenSource;
        /// <summary>
        /// StopPolling does not cancel this source. Only the logout handler creates it, and that
        /// handler disposes it after the logout call returns.
        /// </summary>
        private CancellationTokenSource _logoutCancelTokenSource;

        private Authentication _authenticationState;
        private Configuration _configurationState;
        private string _baseUrl;
        /// <summary>
        /// This is the login token passed to bootstrap and register. A new registration starts only
        /// when an authentication event carries a token that differs from this value, so repeated
        /// events that carry the same token do nothing.
        /// </summary>
        private string _authToken;
        /// <summary>
        /// Register sets this token and ResetSessionRecords clears it. While it is null, the
        /// posture and device handlers skip their work.
        /// </summary>
        private string _sessionToken;
        private IProvisioningService _provisioningService;
        private readonly ILogService _logService = LogService.GetInstance;
        private IImageCacheService _imageCacheService;

#region Posture properties
        /// <summary>
        /// RecoverSession's caller sets this after it finishes. HandlePostureEvent waits on it
        /// while _isRecoveringSession is true. Because it resets automatically, one Set releases
        /// one waiter, and a Set that finds no waiter lets the next WaitOne pass at once.
        /// </summary>
        private readonly AutoResetEvent waitHandle = new AutoResetEvent(false);
        private readonly RegistryService _registryService = new RegistryService();
        private Posture _posture;

        #endregion

        #region Recover session properties
        private bool _isRecoveringSession;

        #endregion

        #region EventLogs properties
        /// <summary>
        /// True while SendEventLogs is draining the queue. HandleClientEventLogs starts no second
        /// sender while it is set.
        /// </summary>
        private bool _isSendingClientEvent = false;
        /// <summary>
        /// Holds the queue of pending client events. HandleClientEventLogs may replace it with the
        /// publisher's object, and HandleClientEventOnLogOut may replace it with a new one-event
        /// list.
        /// </summary>
        private EventLogs _clientEventsState;
        /// <summary>
        /// A snapshot of the batch currently in flight. After a 200 response, SendEventLogs removes
        /// events from the queue by matching their uuid against this batch.
        /// </summary>
        private List<ClientEvent> _sendingClientEvents = new List<ClientEvent>();

        #endregion

        #region Tunnel properties
        /// <summary>
        /// Stored on every tunnel event. UpdateStsApp reads Info.Status and turns STS off while the
        /// tunnel is Paused or Disabled.
        /// </summary>
        private Tunnel _tunnelState;

        #endregion

        /// <summary>
        /// Set by every posture event. Because it resets manually, it stays set after the first
        /// event, so StartPolling waits only until the first posture arrives and never waits again.
        /// </summary>
        private readonly System.Threading.ManualResetEvent _firstPostureReceived = new System.Threading.ManualResetEvent(false);

        #region DeviceStatus properties
        /// <summary>
        /// UpdateStsApp reads NetworkStatus.IsTrustedNetwork from this field to decide whether
        /// traffic steering is off on a trusted network.
        /// </summary>
        private DeviceStatus _deviceStatus;
        #endregion

        #region STS properties
        /// <summary>
        /// This entry is inserted into or updated in _configurationState.applications whenever
        /// UpdateStsApp finds STS enabled. Its application_access is rebuilt on each update, and
        /// because the same instance is added, every list holding it shares that access object.
        /// </summary>
        private AppData stsApp = new AppData
        {
            id = "B3F34B03-75D6-4ABB-8677-B15FE38DBB75",
            name = "Selective Traffic Steering",
            IsApplicable = true,
            access_mode = AccessModeType.sts.ToString(),
        };
        /// <summary>
        /// Watches the registry STS ports from StartProcessing until StopProcessing.
        /// </summary>
        private ManagementEventWatcher _stsWatcher;
        #endregion

        private ProvisioningManager()
        {
        }

        /// <summary>
        /// Runs only on a first start, never on a restart. Each state field starts from the
        /// StateStore's value through Clone, or from a new default object when the store has none,
        /// so a restart keeps whatever is already in memory.
        /// </summary>
        private void Initialize()
        {
            if (Service.Options.ApiVersion == 1)
            {
                _apiVersion = DEFAULT_API_VERSION_V1;
            }
            _imageCacheService = new ImageCacheService("");
            _configurationState = (StateStore.GetInstance.ConfigurationData == null) ?
                            new Configuration() :
                            StateStore.GetInstance.ConfigurationData.Clone<Configuration>();
            _authenticationState = (StateStore.GetInstance.AuthenticationData == null) ?
                            new Authentication() :
                            StateStore.GetInstance.AuthenticationData.Clone<Authentication>();
            _posture = (StateStore.GetInstance.PostureData == null) ?
                            new Posture() :
                            StateStore.GetInstance.PostureData.Clone<Posture>();
            _tunnelState = (StateStore.GetInstance.TunnelData == null) ?
                            new Tunnel() :
                            StateStore.GetInstance.TunnelData.Clone<Tunnel>();
            var deviceStatusData = StateStore.GetInstance.DeviceStatusData;
            _deviceStatus = (deviceStatusData == null) ?
                            new DeviceStatus() :
                            deviceStatusData.Clone<DeviceStatus>();
        }

        /// <summary>
        /// Builds a new ProvisioningService each time, over the proxied HTTP client, so
        /// HttpService.ProxyUrl must be set before this call. StartPolling calls it without a
        /// session token and sets the token after a successful register. A continued session passes
        /// the restored token here.
        /// </summary>
        private void InitializeProvisioningService(string baseUrl, string sessionToken = null)
        {
            _provisioningService = new ProvisioningService(HttpService.GetInstance.HttpProxyClient, baseUrl);
            if (!string.IsNullOrEmpty(sessionToken))
            {
                _provisioningService.SessionToken = sessionToken;
            }

            // This is only logged. Registration and polling go ahead without a proxy.
            if (String.IsNullOrEmpty(HttpService.GetInstance.ProxyUrl))
            {
                _logService.LogError("Provisioning service initialized without a proxy");
            }
        }

        /// <summary>
        /// Returns the first source that has a value: the command-line ProxyServer, then the
        /// AUTHPROXYSERVER registry value, then the ProxyUrl on the StateStore's
        /// RegisterResponseData. It may return null, and StartPolling treats null or empty as a cue
        /// to bootstrap. Every read queries the registry and may write a log line.
        /// </summary>
        private string ProxyUrl
        {
            get
            {
                string proxyUrl = StateStore.GetInstance.RegisterResponseData?.ProxyUrl;
                if (!String.IsNullOrEmpty(Service.Options.ProxyServer))
                {
                    // Command line proxy always trumps bootstrap proxy
                    proxyUrl = Service.Options.ProxyServer;
                    _logService.LogInfo($"Command line proxy {proxyUrl} overriding bootstrap");
                }
                else
                {
                    var regOverrideProxyUrl = _registryService.LoadFromRegistry(TamperProofingManager.SytevikClientRegistryInfo.REGISTRY_PATH, "AUTHPROXYSERVER");
                    if (!string.IsNullOrEmpty(regOverrideProxyUrl))
                    {
                        proxyUrl = regOverrideProxyUrl;
                        _logService.LogInfo($"Auth proxy server {proxyUrl} overriding bootstrap");
                    }
                }

                return proxyUrl;
            }
        }

        #region Controller Overrides

        /// <summary>
        /// Subscriptions and the STS registry watcher are set up on both first start and restart.
        /// Initialize runs only on a first start. PublishControllerReady comes last, so the
        /// controller announces itself only after its handlers are wired.
        /// </summary>
        public override void StartProcessing(bool restart = false)
        {
            base.StartProcessing(restart);
            Subscribe(typeof(Authentication));
            Subscribe(typeof(Tunnel));
            Subscribe(typeof(UICommandLogoutMessage));
            Subscribe(typeof(UICommandLoginMessage));
            Subscribe(typeof(TamperProof));
            Subscribe(typeof(Posture));
            Subscribe(typeof(EventLogs));
            Subscribe(typeof(UICommandAppMessage));
            Subscribe(typeof(FlowData));
            Subscribe(typeof(DeviceStatus));
            Subscribe(typeof(ProbeState));
            SubcribeStsChangeEvent();

            if (!restart)
            {
                Initialize();
            }

            PublishControllerReady();
        }

        /// <summary>
        /// Cancels the polling loops before unsubscribing, then stops and disposes the STS watcher.
        /// The _stsWatcher field keeps its reference to the disposed watcher.
        /// </summary>
        public override void StopProcessing()
        {
            base.StopProcessing();
            StopPolling();
            UnSubscribe(typeof(Authentication));
            UnSubscribe(typeof(Tunnel));
            UnSubscribe(typeof(UICommandLogoutMessage));
            UnSubscribe(typeof(UICommandLoginMessage));
            UnSubscribe(typeof(TamperProof));
            UnSubscribe(typeof(Posture));
            UnSubscribe(typeof(EventLogs));
            UnSubscribe(typeof(UICommandAppMessage));
            UnSubscribe(typeof(FlowData));
            UnSubscribe(typeof(DeviceStatus));
            UnSubscribe(typeof(ProbeState));
            _stsWatcher?.Stop();
            _stsWatcher?.Dispose();
        }

        /// <summary>
        /// The login itself arrives later as an Authentication event. This handler only cancels
        /// leftover loops when the current state is anything other than AUTHENTICATED.
        /// </summary>
        protected override Task HandleUICommandLoginEvent(PubSubEventArgs<UICommandLoginMessage> e)
        {
            _logService.LogInfo($"Handle UI Command Login Event");
            if (_authenticationState.State != "AUTHENTICATED")
            {
                StopPolling();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reacts only to tamper events aimed at this controller while a usable session exists,
        /// meaning AUTHENTICATED, or REAUTHENTICATE with a nonzero timeout. StartPolling(false)
        /// registers again with a newly generated key pair.
        /// </summary>
        protected override Task HandleTamperProofEvent(PubSubEventArgs<TamperProof> e)
        {
            _logService.LogInfo($"Handle Tamper Proof Event");
            // The null check must come first, because State.Equals would throw on a null state.
            if(e.Action.Equals("ProvisioningManager") && _authenticationState.State != null)
            {
                if(_authenticationState.State.Equals("AUTHENTICATED") || (_authenticationState.State.Equals("REAUTHENTICATE") && _authenticationState.Timeout != 0))
                {
                    _logService.LogInfo($"Restart Provisioning Manager");
                    Task.Run(() => StartPolling(false));
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only a WAKE action restarts work. Both UNAUTHENTICATED and REAUTHENTICATE with a zero
        /// timeout are left idle, because the user must sign in again before polling makes sense.
        /// The tunnel state is stored for every action, including WAKE.
        /// </summary>
        protected override async Task HandleTunnelEvent(PubSubEventArgs<Tunnel> e)
        {
            if(e.Action.Equals("WAKE"))
            {
                // Don't start polling when tunnel is waked up in the unauthenticate state
                if (_authenticationState.State != "UNAUTHENTICATED")
                {
                    if (!(_authenticationState.State == "REAUTHENTICATE" && _authenticationState.Timeout == 0))
                    {
                        _logService.LogInfo($"Handle tunnel event, action {e.Action}");
                        // Tunnel has been disabled & enabled, could be sleep & wake, resume the polling
                        StopPolling();
                        // ResumePolling either recovers the existing configuration by renewing or
                        // allocating the IP, or re-fetches the configuration. It runs on the
                        // thread pool, so the handler returns at once.
                        Task.Run(() => ResumePolling());
                    }
                }
            }

            _tunnelState = e.State;

        }

        /// <summary>
        /// The always-on sign-out action changes nothing. "sign out default tunnel" skips the event
        /// upload and the server logout but still refreshes the proxy and drops the session token.
        /// Any other action sends a logout event, then calls Logout, then resets.
        /// </summary>
        protected override async Task HandleUICommandLogoutEvent(PubSubEventArgs<UICommandLogoutMessage> e)
        {
            if (e.Action.Equals("sign out on always on mode"))
            {
                return;
            }
            StopPolling();

            _logoutCancelTokenSource = new CancellationTokenSource();

            if (!e.Action.Equals("sign out default tunnel"))
            {
                // This must run before Logout and before ResetSessionRecords, because sending the
                // event still needs a valid session on the provisioning service.
                await HandleClientEventOnLogOut();

                var response = await Logout(_logoutCancelTokenSource.Token);
                _logoutCancelTokenSource.Dispose();
                // A null response is treated as a successful logout. Only a response that carries
                // a nonzero httpErrorCode is logged as a failure.
                if (response != null && response.httpErrorCode != 0)
                {
                    _logService.LogInfo($"Logout fail, stop polling. Error code {response.message}");
                }
                else
                {
                    _logService.LogInfo($"Logout success");
                }
            }

            // The proxy is recomputed from command line, registry and stored register response, so
            // the next registration starts from the current precedence and not from the proxy of
            // the session that just ended.
            HttpService.GetInstance.ProxyUrl = ProxyUrl;
            ResetSessionRecords();
        }

        /// <summary>
        /// Replaces the whole event queue with a new list that holds only this logout event, so any
        /// events still pending are dropped. The send is awaited, so the logout event reaches the
        /// server before the logout call ends the session.
        /// </summary>
        private async Task HandleClientEventOnLogOut()
        {
            _clientEventsState = new EventLogs(new List<ClientEvent>(), new object());
            lock (_clientEventsState.GlobalLock)
            {
                var uuid = Guid.NewGuid().ToString();
                var curTime = Models.Extensions.ConvertToUTCFormatRFC3339(DateTime.Now);
                var clientLogOutEvent = new ClientEvent
                {
                    uuid = uuid,
                    type = "logout",
                    timestamp = curTime,
                    details = "User has just signed out"
                };
                _clientEventsState.ClientEvents.Add(clientLogOutEvent);
            }
            CancellationTokenSource eventLogOutToken = new CancellationTokenSource();
            await Task.Run(() => SendEventLogs(eventLogOutToken.Token));
        }

        /// <summary>
        /// A group of informational actions returns early without replacing _authenticationState.
        /// Every other action replaces it with a clone of e.State and then branches. AUTHENTICATED,
        /// or REAUTHENTICATE with "Continue Previous Session", starts or resumes a session.
        /// REAUTHENTICATE with a zero timeout tears the session down. UNAUTHENTICATED only
        /// refreshes STS.
        /// </summary>
        protected override async Task HandleAuthenticationEvent(PubSubEventArgs<Authentication> e)
        {
            _logService.LogInfo($"Authentication event action " + e.Action);

            if (e.Action.Equals("RestartUI") || e.Action.Equals("Extend current session") || e.Action.Equals("Mpa auth data notify") ||
                e.Action.Equals("Extend session for single app") || e.Action.Equals("Extend session for all apps"))
            {
                if (e.Action.Equals("Mpa auth data notify"))
                {
                    // For MPA auth notifications, polling stops only in an MPA profile, and only
                    // when both the MPA state and the overall state show that the user must sign
                    // in again.
                    if (_configurationState?.ts?.connection_profile?.profile_mode == ProfileModeType.mpa.ToString())
                    {
                        if (e.State.mpa_state_info.mpa_state.Equals("MPA UNAUTHENTICATED") || (e.State.mpa_state_info.mpa_state.Equals("MPA REAUTHENTICATE") && e.State.mpa_state_info.mpa_timeout == 0))
                        {
                            // If authentication state is unauthenticated or reauthenticate with 0 second(meaning user has already clicked Reauthenticate), stop polling
                            if (e.State.State.Equals("UNAUTHENTICATED") || (e.State.State.Equals("REAUTHENTICATE") && e.State.Timeout == 0))
                            {
                                StopPolling();
                            }
                        }
                    }
                }
                return;
            }

            // Copy the current authentication state before updating with e.State
            var oldAuthState = _authenticationState.Clone<Authentication>();
            _authenticationState = e.State.Clone<Authentication>();

            _logService.LogInfo($"HandleAuthenticationEvent timeout {_authenticationState.Timeout.ToString()}");

            // Since && binds tighter than ||, this reads as AUTHENTICATED, or (REAUTHENTICATE and
            // "Continue Previous Session"). A plain REAUTHENTICATE with a positive timeout falls
            // through every branch and only updates the stored state.
            if (_authenticationState.State.Equals("AUTHENTICATED") ||
               (_authenticationState.State.Equals("REAUTHENTICATE")) && e.Action.Equals("Continue Previous Session"))
            {
                // The command-line server replaces _baseUrl on each such event. If it is unset,
                // _baseUrl keeps its earlier value, and on the first event the localhost default
                // below applies.
                if (Service.Options.ProvisioningServer != null)
                {
                    _baseUrl = Service.Options.ProvisioningServer;
                    _logService.LogInfo($"Provisioning URL {_baseUrl}");
                }

                if (_baseUrl == null)
                {
                    _logService.LogInfo($"Defaulting Provisioning URL to {"http://localhost:8091"}");
                    _baseUrl = "http://localhost:8091";
                }

                // Determine if this should be continue session or normal session start
                if (e.Action == "Continue Previous Session")
                {
                    _logService.LogInfo($"Continue session");
                    _sessionToken = _authenticationState.Token;
                    // With -k the store restores that login token here, so it is also the token a
                    // later re-registration needs.
                    _authToken = Service.Options.Token;
                    _logService.LogInfo($"Session token restored");
                    HttpService.GetInstance.ProxyUrl = ProxyUrl;
                    InitializeProvisioningService(_baseUrl, _sessionToken);
                    // Include posture checking to resume polling after possible restart in continue session
                    await ResumePolling();
                }
                else if (_authenticationState.Token != _authToken)
                {
                    // REAUTHENTICATE with 0 second timeout has highest condition priority.
                    // If state is unauthenticated, log out event has indicated UI to resubmit token, even before user sign in again
                    // reset session records to stop current polling and prepare for newly registering.
                    var reuseKeys = false;
                    // Keys are reused only when there was an earlier auth token and the earlier
                    // state was AUTHENTICATED or carried a positive timeout. For example, on the
                    // first login _authToken is null, so reuseKeys stays false and StartPolling
                    // generates a fresh key pair.
                    if (_authToken != null)
                    {
                        if ((oldAuthState.Timeout > 0) ||
                            (oldAuthState.State == "AUTHENTICATED"))
                        {
                            reuseKeys = true;
                        }
                    }

                    _authToken = _authenticationState.Token;
                    _logService.LogInfo($"reuse keys {reuseKeys}, new token received");
                    // StartPolling runs detached. Its first step is StopPolling, so any loops from
                    // the previous token are cancelled before registering.
                    Task.Run(() => StartPolling(reuseKeys));
                }
            }
            else if (_authenticationState.State.Equals("REAUTHENTICATE") && _authenticationState.Timeout == 0)
            {
                StopPolling();
                ResetSessionRecords();
                UpdateStsApp();
            }
            else if (_authenticationState.State.Equals("UNAUTHENTICATED"))
            {
                UpdateStsApp();
            }
        }

        /// <summary>
        /// A failed probe triggers one immediate configuration poll under its own token, which
        /// StopPolling cannot cancel. PollConfiguration may throw OperationCanceledException for a
        /// noPolicy 403, and that is caught and logged here.
        /// </summary>
        protected override async Task HandleProbeEvent(PubSubEventArgs<ProbeState> e)
        {
            if (e.Action == "FAILED")
            {
                _logService.LogError($"Handle Probe Failed Event");
                var token = new CancellationTokenSource();
                try
                {
                    await PollConfiguration(token.Token);
                }
                catch (OperationCanceledException ex)
                {
                    _logService.LogInfo($"CanceledException " + ex.Message);
                }
                catch (Exception ex)
                {
                    _logService.LogError($"Exception " + ex.ToString());
                }
                finally{
                    token.Dispose();
                }
            }
        }

        /// <summary>
        /// Stores the posture and signals the first-posture event on every call, even while
        /// unauthenticated. Posture polling restarts only when a session token exists. While
        /// ResumePolling is recovering the IP, this handler blocks on waitHandle until the recovery
        /// ends.
        /// </summary>
        protected override Task HandlePostureEvent(PubSubEventArgs<Posture> e)
        {
            try{
                _posture = e.State;
                _firstPostureReceived.Set();
                if (_authenticationState.State == "AUTHENTICATED" ||
                    (_authenticationState.State == "REAUTHENTICATE" && _authenticationState.Timeout > 0))
                {
                    if (_sessionToken != null) // Skip posture check polling if there is no valid session token
                    {
                        if (_isRecoveringSession)
                        {
                            // Wait Session Recovering finished if session is still recovering
                            waitHandle.WaitOne();
                        }

                        // Stop current posture check polling and restart a new posture check after receive posture update event
                        // Restart posture check polling to get the newly updated posture immediately
                        PostureCheckPolling();
                    }
                }
            }
            catch(Exception ex)
            {
                _logService.LogError($"Exception: {ex.ToString()}");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// RestartUI device events are ignored completely, and _deviceStatus keeps its old value.
        /// Other events are processed first and stored afterwards, which is why
        /// ProcessDeviceTrustChange assigns _deviceStatus itself before UpdateStsApp reads it.
        /// </summary>
        protected override Task HandleDeviceEvent(PubSubEventArgs<DeviceStatus> e)
        {
            if (e.Action.Equals("RestartUI"))
            {
                return Task.CompletedTask;
            }

            if (_authenticationState.State == "AUTHENTICATED" ||
                    (_authenticationState.State == "REAUTHENTICATE" && _authenticationState.Timeout > 0))
            {
                if (_sessionToken != null) // Skip processing if not session token exists for this
                {
                    // Handle device change event, top priority
                    _logService.LogInfo($"Handle Device Event. Changed {e.State.NetworkStatus.ActionChanged.ToString()}");
                    ProcessDeviceChange(e.State);
                }
            }
            _deviceStatus = e.State;
            return Task.CompletedTask;
        }

        private void ProcessDeviceChange(DeviceStatus deviceStatus)
        {
            // ActionChanged is a flag set. Only the TrustedNetworkChange bit is acted on, and
            // other bits in the same event are ignored.
            if ((deviceStatus.NetworkStatus.ActionChanged & DeviceStatus.ActionChanged.TrustedNetworkChange) != 0)
            {
                ProcessDeviceTrustChange(deviceStatus);
            }
        }

        /// <summary>
        /// A trust change can turn traffic steering on or off, so the STS entry is rebuilt and the
        /// whole configuration is republished as ConfigUpdate.
        /// </summary>
        private void ProcessDeviceTrustChange(DeviceStatus deviceStatus)
        {
            _deviceStatus = deviceStatus;
            UpdateStsApp();
            var state = new PubSubEventArgs<Configuration>(_configurationState, TunnelUpdateSettings.ConfigUpdate);
            Publish(state);
        }

        #endregion

        #region Posture Check

        private void PostureCheckPolling()
        {
            _logService.LogInfo($"Start posture check polling");
            // Cancel any existing Posture Check polling
            SafeCancelCancellationToken(_postureCheckCancelTokenSource);

            _postureCheckCancelTokenSource = new CancellationTokenSource();
            // polling_interval is in seconds. For example, 30 becomes 30000 ms. Values below
            // Constants.MIN_POLL_INTERVAL_MS are raised to it. A nonzero SetPollingInterval option
            // then overrides both, even when it is below that minimum, so an option of 5 gives
            // 5000 ms.
            int interval = _configurationState.polling_interval * 1000; // in milliseconds
            if (interval < Constants.MIN_POLL_INTERVAL_MS)
            {
                interval = Constants.MIN_POLL_INTERVAL_MS;
                _logService.LogInfo($"Limiting config poll to 10 seconds. config = {_configurationState.polling_interval}");
            }
            if (Service.Options.SetPollingInterval != 0)
            {
                interval = Service.Options.SetPollingInterval * 1000;
                _logService.LogInfo($"Change poll interval based on Options {Service.Options.SetPollingInterval}s");
            }

            Task.Run(() => PostureCheck(interval, _postureCheckCancelTokenSource.Token));
        }

        /// <summary>
        /// Repeats until the server accepts the posture, cancellation, an exception, or expiry of
        /// the session. Success replaces the configuration poll loop with a new one and ends this
        /// loop. Failed or null responses wait and retry.
        /// </summary>
        private async Task PostureCheck(int interval, CancellationToken token)
        {
            while (true)
            {
                try
                {
                    if (token.IsCancellationRequested)
                    {
                        _logService.LogInfo($"PostureCheckPolling Canceled");
                        break;
                    }

                    // Posture is always sent with the v1 API, whatever _apiVersion is.
                    var response = await _provisioningService.CheckPosture(_posture, DEFAULT_API_VERSION_V1, token);

                    if (response != null)
                    {
                        if (response.httpErrorCode == (int)HttpStatusCode.OK)
                        {
                            _logService.LogInfo($"Posture check is successful");

                            // On success Posture check  is complete, cancel and stop all Polling
                            SafeCancelCancellationToken(_pollingCancelTokenSource);

                            GetConfigurationPolling();
                            break;
                        }
                        else
                        {
                            _logService.LogError($"Posture check error response code {response.code}, message {response.message}");
                        }
                    }

                    // Returns 0 when the session expires before another full interval has passed.
                    // For example, with a 30000 ms interval and 20 s left, the result is 0 and the
                    // loop exits. Profiles without a session timeout always get the plain
                    // interval.
                    var nextInterval = GetNextIntervalPostureCheck(_configurationState.session_expiry, IsNoSessionExpiredTimeOut(), interval);
                    if (nextInterval == 0)
                    {
                        _logService.LogError($"This session has expired, exit PostureCheckPolling");
                        break;
                    }

                    await Task.Delay(nextInterval, token);
                }
                catch (OperationCanceledException ex)
                {
                    _logService.LogInfo($"CanceledException {ex.Message}");
                    // exit the loop if cancellation token is canceled
                    break;
                }
                catch (Exception ex)
                {
                    _logService.LogError($"Exception {ex.ToString()}");
                    // exit the loop
                    break;
                }
            }
        }

        #endregion

        #region EventLogs

        /// <summary>
        /// Takes the publisher's EventLogs object itself, so both sides share one list and one
        /// GlobalLock. A send starts only when no send is running, the queue is non-empty and the
        /// session is usable. The token it gets is never cancelled by StopPolling.
        /// </summary>
        protected override Task HandleClientEventLogs(PubSubEventArgs<EventLogs> e)
        {
            //Short circuit send events while the application is unauthenticated
            if (e.Action.Equals("Update client events"))
            {
                _logService.LogInfo($"Handle client event logs");
                lock (e.State.GlobalLock)
                {
                    _clientEventsState = e.State;
                }
                if (_isSendingClientEvent == false)
                {
                    if (_clientEventsState.ClientEvents.Count > 0 && _authenticationState != null)
                    {
                        if (_authenticationState.State.Equals("AUTHENTICATED") ||
                            (_authenticationState.State.Equals("REAUTHENTICATE") && _authenticationState.Timeout != 0))
                        {
                            CancellationTokenSource eventToken = new CancellationTokenSource();
                            Task.Run(() => SendEventLogs(eventToken.Token));
                        }
                    }
                }
            }
            return Task.CompletedTask;
        }

        #endregion

        #region Polling

        /// <summary>
        /// Takes one of two paths. Without a valid configuration it fetches a full one and pairs it
        /// with the stored key pair, falling back to a new registration when either is missing.
        /// With a valid configuration it reattaches the stored keys and renews or allocates the IP.
        /// Both paths end by restarting posture, IP renew and configuration polling.
        /// </summary>
        private async Task ResumePolling()
        {
            _logService.LogInfo($"Resume Polling");

            // Configuration should be valid
            if (_configurationState?.isValid() != true)
            {
                // Cancel any in-progress tasks
                StopPolling();

                _getConfigCancelTokenSource = new CancellationTokenSource();
                KeyPair keyPair = null;
                Tuple<Configuration, ErrorResponse, string> configResult = null;
                try
                {
                    // Passing null as the ETag forces a full configuration, not a 304, because the
                    // stored configuration is not usable.
                    configResult = await GetConfiguration(null, _apiVersion, _getConfigCancelTokenSource.Token);
                    keyPair = StateStore.GetInstance.GetKeyPairFromStorage();
                }
                catch (Exception ex)
                {
                    _logService.LogError($"ResumePolling Exception {ex.ToString()}");
                }

                // GetConfiguration also returns a null configuration for 304 and error responses.
                // Any of these, or a missing stored key pair, leads to a new registration.
                if (configResult == null || configResult?.Item1 == null || keyPair == null)
                {
                    _logService.LogInfo($"ResumingPolling GetConfiguration failed");
                    // GetConfig fail, we will do a re-register since we don't have a configuration
                    // Don't reset _sessionToken. That state data is maintained separately in the Session service

                    BeginNewProvisioningWorkflow();
                    return;
                }
                else
                {
                    var config = configResult.Item1;

                    // Only logs when the server-assigned IP equals the local interface address.
                    // Processing continues either way.
                    CheckConflictingIp(config.client_ip);

                    config._keyPair = keyPair;
                    config.Status = "Registered";
                    config.IfNoneMatchEtag = configResult.Item3;
                    _configurationState = config;
                    _logService.LogInfo($"ResumingPolling success. Etag {config.IfNoneMatchEtag}");

                    // For API version 2 update new Applications and Images
                    if (_apiVersion.Equals(DEFAULT_API_VERSION_V2))
                    {
                        // Profiles other than ts carry an app list. Apps are merged in before the
                        // ConfigUpdate publish, so the tunnel side sees them, and logos are
                        // fetched after it, so the publish is not held up by icon downloads.
                        if (_configurationState.ts.connection_profile.profile_mode != null &&
                            !_configurationState.ts.connection_profile.profile_mode.Equals(ProfileModeType.ts.ToString()))
                        {
                            await UpdateApplicationInfo(_configurationState, _getConfigCancelTokenSource.Token);
                            // Notify Tunnel manager about change in config
                            var tunnelState = new PubSubEventArgs<Configuration>(_configurationState, TunnelUpdateSettings.ConfigUpdate);
                            Publish(tunnelState);

                            await UpdateLogoInfo(_configurationState, _getConfigCancelTokenSource.Token);
                        }
                        else
                        {
                            // Notify Tunnel manager about change in config
                            var tunnelState = new PubSubEventArgs<Configuration>(_configurationState, TunnelUpdateSettings.ConfigUpdate);
                            Publish(tunnelState);
                        }

                    }
                    else
                    {
                        // Notify Tunnel manager about change in config
                        var tunnelState = new PubSubEventArgs<Configuration>(_configurationState, TunnelUpdateSettings.ConfigUpdate);
                        Publish(tunnelState);
                    }
                }
            }
            else  // Configuration is valid/resuming from sleep, allocate new IP
            {
                // The key pair is read from storage again, because the tunnel needs the private
                // key for the existing configuration. The log shows an empty string when no pair
                // is stored.
                _configurationState._keyPair = StateStore.GetInstance.GetKeyPairFromStorage();
                _logService.LogInfo($"Set key pair for configurationState {(_configurationState._keyPair == null ? "" : Convert.ToBase64String(_configurationState?._keyPair?.PublicKey))}");
                _ipRenewCancelTokenSource = new CancellationTokenSource();
                // The flag is raised before recovery and waitHandle is set before the flag is
                // cleared. A posture handler that saw the flag as true is therefore always
                // released.
                _isRecoveringSession = true;
                var recoverSuccess = await RecoverSession(_ipRenewCancelTokenSource.Token);
                waitHandle.Set();
                _isRecoveringSession = false;
                _logService.LogInfo($"Recover Session success = {recoverSuccess.ToString()}");
                // Recovery fails on cancellation or when reauthentication with a zero timeout is
                // required. If IpRenewOrAlloc starts a new registration, that StartPolling cancels
                // this recovery through StopPolling, so no polling loops are started here.
                if (!recoverSuccess)
                {
                    return;
                }
            }
            PostureCheckPolling();
            StartProcessPolling();
        }

        // First, this function will call Register to get client config.
        // Second, it will call helper functions to start IP polling and config polling.
        private async Task StartPolling(bool reuseKeys = false)
        {
            _logService.LogInfo($"Start Polling. Reuse keys {reuseKeys}");
            // Cancel any in-progress tasks
            StopPolling();

            // With no login token there is nothing to register with. The UI receives an
            // InvalidToken session error instead.
            if (string.IsNullOrEmpty(_authToken))
            {
                _logService.LogInfo("Not registering (no auth token). Publish invalid token session error");
                PubSubEventArgs<Configuration> state = new PubSubEventArgs<Configuration>(
                                                        new Configuration { Status = "InvalidToken" },
                                                        TunnelUpdateSettings.SessionError);
                Publish(state);
                return;
            }

            // Status updates are published on this copy, so _configurationState keeps its own
            // Status until registration succeeds.
            var tempConfig = _configurationState == null ? new Configuration() : _configurationState.Clone<Configuration>();

            // Get a new _regCancelTokenSource before making the register call
            _registerCancelTokenSource = new CancellationTokenSource();

            var proxyUrl = ProxyUrl;
            // Bootstrap happens only when ProxyUrl finds no proxy from command line, registry or a
            // stored register response.
            if (string.IsNullOrEmpty(proxyUrl))
            {
                // Notify client that bootstrapping
                tempConfig.Status = "Bootstrapping";
                var state = new PubSubEventArgs<Configuration>(tempConfig, TunnelUpdateSettings.GetConfig);
                Publish(state);

                var (bootstrapResponse, bootstrapError) = await BootstrapProxyAddress(_baseUrl, _authToken, _registerCancelTokenSource.Token);
                // (null, null) comes back from BootstrapProxyAddress after cancellation or an
                // exception, and that counts as failure. A response with an error code counts as
                // failure unless the status is 404. For example, a 404 with code set continues
                // registration, using no bootstrap proxy unless the response names one.
                if (bootstrapResponse == null || bootstrapError == null ||
                    (!string.IsNullOrEmpty(bootstrapError.code) && bootstrapError.httpErrorCode != (int)HttpStatusCode.NotFound))
                {
                    // If bootstrap has failed, quit
                    tempConfig.Status = "BootstrapFailed";
                    state = new PubSubEventArgs<Configuration>(tempConfig, TunnelUpdateSettings.SessionError);
                    Publish(state);
                    return;
                }

                // If we got a proxyUrl from the bootstrap, use it for all
                if (!String.IsNullOrEmpty(bootstrapResponse.proxy))
                {
                    proxyUrl = NormalizeProxyUrl(bootstrapResponse.proxy);
                }
            }

            // The proxy must be set before InitializeProvisioningService, which builds the service
            // over the proxied client.
            HttpService.GetInstance.ProxyUrl = proxyUrl;
            InitializeProvisioningService(_baseUrl);

            _logService.LogInfo($"Publish Registering");
            tempConfig.Status = "Registering";
            var reqState = new PubSubEventArgs<Configuration>(tempConfig, TunnelUpdateSettings.GetConfig);
            Publish(reqState);

            // If we are reusing keys but this is a fresh launch of the service
            // there will not be any existing keys to use. Handle that case by
            // generating a new pair/bypassing key reuse
            KeyPair keyPair;
            // Reuse needs an existing key pair. On a fresh service start nothing is in memory yet,
            // so a new pair is generated even when reuseKeys is true.
            if (reuseKeys == true && _configurationState != null && _configurationState._keyPair != null)
            {
                _logService.LogInfo($"Reusing existing keyPair");
                keyPair = new KeyPair(_configurationState._keyPair.PublicKey, _configurationState._keyPair.PrivateKey);
            }
            else
            {
                keyPair = TunnelService.GenerateKeyPair();
            }

            var regRequest = RegisterRequest.GetInstance;

            // For ServiceOptions.Token case, wait if it takes time to get posture data.
            if (_posture?.posture_details == null && !string.IsNullOrEmpty(Service.Options.Token) && Service.Options.ApiVersion != 1)
            {
                _firstPostureReceived.WaitOne();
            }

            // Posture details may be null when the wait above was skipped and no posture has
            // arrived yet.
            regRequest.posture_details = _posture?.posture_details;

            regRequest.vpn_type = "wireguard";
            // wireguard
            regRequest.wireguard.public_key = Convert.ToBase64String(keyPair.PublicKey);
            _logService.LogInfo($"Public key= {regRequest.wireguard.public_key}");
            // client details
            try
            {
                // Failures looking up host name or local IP are only logged. Registration proceeds
                // with whatever client details the request already holds.
                regRequest.client_details.host_name = System.Net.Dns.GetHostName();
                regRequest.client_details.local_ip = DeviceManager.GetInstance.LocalInterfaceAddress;
                var reqInfo = JsonSerializer.Serialize(regRequest.client_details, new JsonSerializerOptions {});
                _logService.LogInfo($"Client Details= {reqInfo}");
            }
            catch (SocketException e)
            {
                _logService.LogError("Exception calling Dns.GetHostName()");
            }
            catch (Exception ex)
            {
                _logService.LogError(ex.ToString());
            }

            try
            {
                // Loops until registration succeeds or Register throws. Fatal client errors arrive
                // here as OperationCanceledException, and the catch below then returns without
                // starting any loops.
                while (true)
                {
                    var (registerResponse, errorResponse) = await Register(regRequest, _authToken, _apiVersion, _registerCancelTokenSource.Token, reuseKeys);

                    // 422 means the server rejected the public key. A new pair is generated and
                    // the request is retried after 5 seconds. Register returns 422 to this loop
                    // without publishing an error.
                    if (errorResponse?.httpErrorCode == 422)
                    {
                        keyPair = TunnelService.GenerateKeyPair();
                        regRequest.wireguard.public_key = Convert.ToBase64String(keyPair.PublicKey);
                        _logService.LogInfo($"Public key error will retry (5 sec) /register with new Public key = {regRequest.wireguard.public_key}");
                        await Task.Delay(5000, _registerCancelTokenSource.Token);
                    }
                    else if (errorResponse?.httpErrorCode == 401 && reuseKeys == true && errorResponse.code != null && errorResponse.code.ToLower().Equals("invalidUser".ToLower()))
                    {
                        reuseKeys = false;
                        keyPair = TunnelService.GenerateKeyPair();
                        regRequest.wireguard.public_key = Convert.ToBase64String(keyPair.PublicKey);
                        _logService.LogInfo($"Should not reuse key , register with new public key = {regRequest.wireguard.public_key}");
                    }
                    else
                    {
                        // A null response comes from a network error, from a 5xx, or from a 401
                        // invalidUser arriving when keys are not being reused. Each of these waits
                        // one polling interval and registers again.
                        if (registerResponse != null)
                        {
                            CheckConflictingIp(registerResponse.config.client_ip);

                            _sessionToken = registerResponse.session_token;
                            // The ProxyUrl getter later reads this property back through the
                            // StateStore's RegisterResponseData, so a later session can skip
                            // bootstrap.
                            registerResponse.ProxyUrl = HttpService.GetInstance.ProxyUrl;
                            _provisioningService.SessionToken = registerResponse.session_token;
                            _configurationState = registerResponse.config;
                            _configurationState._keyPair = keyPair;
                            _configurationState.Status = "Registered";
                            // Seconds since the Unix epoch, including the fractional part, stored
                            // under the SID of the logged-in user.
                            var timestamp = (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;
                            var storageService = new SecureStorageService(TamperProofingManager.GetLoginUserSid());
                            storageService.Set("SytevikService/RegistrationTimestamp", timestamp.ToString());
                            _logService.LogInfo($"Registration Timestamp is updated to {timestamp.ToString()}");

                            if (_apiVersion.Equals(DEFAULT_API_VERSION_V2))
                            {
                                // The STS entry is rebuilt before the register response is
                                // published, so the tunnel receives it in the same update.
                                if (_configurationState.ts.connection_profile.profile_mode != null && !_configurationState.ts.connection_profile.profile_mode.Equals(ProfileModeType.ts.ToString()))
                                {
                                    await UpdateApplicationInfo(_configurationState, _registerCancelTokenSource.Token);
                                    UpdateStsApp();
                                    // Notify Tunnel manager about change in config
                                    var tunnelState = new PubSubEventArgs<RegisterResponse>(registerResponse, "");
                                    Publish(tunnelState);
                                    await UpdateLogoInfo(_configurationState, _registerCancelTokenSource.Token);
                                }
                                else
                                {
                                    UpdateStsApp();
                                    var tunnelState = new PubSubEventArgs<RegisterResponse>(registerResponse, "");
                                    Publish(tunnelState);
                                }
                            }
                            else
                            {
                                // Notify Tunnel manager about change in config
                                var tunnelState = new PubSubEventArgs<RegisterResponse>(registerResponse, "");
                                Publish(tunnelState);
                            }

                            break;
                        }
                        else
                        {
                            // Not necessarily an error, e.g. posture checks might not be met
                            var pollInterval = (_configurationState != null && !_configurationState.polling_interval.Equals(default)) ?
                                                _configurationState.polling_interval :
                                                10;
                            await Task.Delay(pollInterval * 1000, _registerCancelTokenSource.Token);
                        }
                    }

                }
            }
            catch (OperationCanceledException ex)
            {
                _logService.LogInfo($"CanceledException Polling {ex.Message}");
                // exit the loop if cancellation token is canceled
                return;
            }
            catch (Exception ex)
            {
                _logService.LogError($"Exception Polling {ex.ToString()}");
                // exit the loop
                return;
            }

            // This is reached only through the break on a successful register. Every failure path
            // returns from inside the catches.
            StartProcessPolling();
        }

        /// <summary>
        /// The first IP renew is scheduled at 80% of the remaining lease and never sooner than the
        /// minimum poll interval. For example, a lease that ends in 60 minutes renews after 48
        /// minutes.
        /// </summary>
        private void StartProcessPolling()
        {
            // start the IP Renew polling task
            var ipRenewInterval = CalculateInterval(_configurationState.client_ip_expiry);
            _ipRenewCancelTokenSource = new CancellationTokenSource();
            if (ipRenewInterval < Constants.MIN_POLL_INTERVAL_MS)
            {
                ipRenewInterval = Constants.MIN_POLL_INTERVAL_MS;
                _logService.LogInfo($"Limiting IP renew interval to 10 seconds from now. Expires {_configurationState.client_ip_expiry.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ")} Now {DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ")}");
            }

            Task.Run(() => IpRenewTimer(ipRenewInterval, _ipRenewCancelTokenSource.Token));

            // start this after StartIpRenewPolling bc ConfigPoll needs _config.client_ip.
            GetConfigurationPolling();
        }

        private void GetConfigurationPolling()
        {
            // A poll loop still running would be left without a way to stop it.
            SafeCancelCancellationToken(_pollingCancelTokenSource);
            _pollingCancelTokenSource = new CancellationTokenSource();
            // Same interval rules as posture polling: seconds to milliseconds, raised to the
            // minimum, and overridden by a nonzero SetPollingInterval option.
            int pollInterval = _configurationState.polling_interval * 1000; // in milliseconds
            if (pollInterval < Constants.MIN_POLL_INTERVAL_MS)
            {
                pollInterval = Constants.MIN_POLL_INTERVAL_MS;
                _logService.LogInfo($"Limiting config poll to 10 seconds. config = {_configurationState.polling_interval}");
            }
            if (Service.Options.SetPollingInterval != 0)
            {
                pollInterval = Service.Options.SetPollingInterval * 1000;
                _logService.LogInfo($"Change poll interval based on Options {Service.Options.SetPollingInterval}s");
            }

            Task.Run(() => PollTimer(pollInterval, _pollingCancelTokenSource.Token));
        }

        /// <summary>
        /// Cancels register, IP renew, configuration poll, configuration fetch and posture polling.
        /// The logout source is left alone, so a logout in progress completes.
        /// </summary>
        private void StopPolling()
        {
            _logService.LogInfo($"Cancel any in-progress tasks");
            SafeCancelCancellationToken(_registerCancelTokenSource);
            SafeCancelCancellationToken(_ipRenewCancelTokenSource);
            SafeCancelCancellationToken(_pollingCancelTokenSource);
            SafeCancelCancellationToken(_getConfigCancelTokenSource);
            SafeCancelCancellationToken(_postureCheckCancelTokenSource);
        }

        /// <summary>
        /// Cancel on a source that is already disposed throws ObjectDisposedException. Catching it
        /// makes repeated StopPolling calls harmless, which matters because the fields keep
        /// pointing at disposed sources. A null source is skipped.
        /// </summary>
        private void SafeCancelCancellationToken(CancellationTokenSource cancellationTokenSource)
        {
            try
            {
                cancellationTokenSource?.Cancel();
                cancellationTokenSource?.Dispose();
            }
            catch(ObjectDisposedException)
            {
                _logService.LogInfo($"This cancellation token source already disposed");
            }
        }

        /// <summary>
        /// The first renew is delayed by the given interval, because registration just issued the
        /// lease. After each successful renew the next delay is recalculated from the new expiry. A
        /// failed renew or allocate retries after the minimum poll interval. The GUID ties the log
        /// lines of one timer instance together.
        /// </summary>
        public async Task IpRenewTimer(int interval, CancellationToken token)
        {
            var ipRenewTimerInstance = System.Guid.NewGuid();
            _logService.LogInfo($"Start renew IP poller. First poll in {interval} ms. Instance {ipRenewTimerInstance} ");



            try
            {
                await Task.Delay(interval, token);   // save first IP renew for later

                while (true)
                {
                    if (token.IsCancellationRequested)
                    {
                        _logService.LogInfo($"IpRenew timer Canceled. instance {ipRenewTimerInstance}");
                        return;
                    }

                    _logService.LogInfo($"Renew/alloc IP {_configurationState.client_ip} instance {ipRenewTimerInstance}");
                    _logService.LogInfo($"Current thread ID {Environment.CurrentManagedThreadId}");

                    var renewResponse = await IpRenewOrAlloc(token);
                    if (renewResponse != null)
                    {
                        ProcessIpRenewResponse(renewResponse);

                        // Recalculate based on new expiry time
                        var nextInterval = CalculateInterval(_configurationState.client_ip_expiry);
                        _logService.LogInfo($"Next IP renew at {_configurationState.client_ip_expiry} [{nextInterval} ms]");

                        // CalculateInterval returns 0 only when the new expiry is already due or
                        // past. Renewing cannot help then, so the whole provisioning starts over
                        // and this timer ends.
                        if (nextInterval == 0)
                        {
                            _logService.LogError($"Invalid ip expiry returned from server. This is a non-recoverable error, forcing reauth");
                            BeginNewProvisioningWorkflow();
                            return;
                        }

                        await Task.Delay(nextInterval, token);
                    }
                    else
                    {
                        // Something went wrong with the renew/alloc
                        // We'll wait a fixed period and then try again.
                        // The next renew might time out again (backoff?), but
                        // hopefully by that point a new container will be availble
                        await Task.Delay(Constants.MIN_POLL_INTERVAL_MS, token);
                    }
                }
            }
            catch (OperationCanceledException ex)
            {
                _logService.LogInfo($"CanceledException IpRenewTimer {ex.Message}");
                // exit the loop if cancellation token is canceled
            }
            catch (Exception ex)
            {
                _logService.LogError($"Exception IpRenewTimer {ex.ToString()}");
                // exit the loop
            }
        }

        /// <summary>
        /// Polls, then waits, until cancellation or until PollConfiguration reports a failed
        /// session, in which case a new registration is already under way. Any other exception
        /// drops the session and runs StartPolling inline, so that registration completes before
        /// this loop returns.
        /// </summary>
        public async Task PollTimer(int interval, CancellationToken token)
        {
            var pollTimerInstance = System.Guid.NewGuid();
            _logService.LogInfo($"Start PollTimer. instance {pollTimerInstance}");

            while (true)
            {
                try
                {
                    if (token.IsCancellationRequested)
                    {
                        _logService.LogInfo($"Poll timer Canceled instance {pollTimerInstance}");
                        break;
                    }

                    _logService.LogInfo($"PollConfiguration instance {pollTimerInstance}");
                    var sessionFailed = await PollConfiguration(token);
                    if(sessionFailed) break;
                    await Task.Delay(interval, token);
                }
                catch (OperationCanceledException ex)
                {
                    _logService.LogInfo($"CanceledException {ex.Message}");
                    // exit the loop if cancellation token is canceled
                    break;
                }
                catch (Exception ex)
                {
                    _logService.LogError($"Exception {ex.ToString()}");
                    // exit the loop
                    ResetSessionRecords();
                    await StartPolling();
                    return;
                }
            }
        }

        /// <summary>
        /// Acts only when the IP or its expiry changed. Object.Equals on the boxed DateTime values
        /// compares their values. A change rebuilds STS and publishes ConfigUpdate, and an
        /// unchanged response publishes nothing.
        /// </summary>
        private void ProcessIpRenewResponse(IPRenewResponse renewResponse)
        {
            if (!String.Equals(renewResponse.client_ip, _configurationState.client_ip) ||
                !Object.Equals(renewResponse.client_ip_expiry, _configurationState.client_ip_expiry))
            {
                _logService.LogInfo($"Received new IP/expire time {renewResponse.client_ip}");

                _configurationState.client_ip = renewResponse.client_ip;
                _configurationState.client_ip_expiry = renewResponse.client_ip_expiry;

                UpdateStsApp();

                // Notify Tunnel manager about change in config
                var tunnelState = new PubSubEventArgs<Configuration>(_configurationState, TunnelUpdateSettings.ConfigUpdate);
                Publish(tunnelState);
            }
        }

        /// <summary>
        /// Tries to renew or allocate the IP repeatedly, waiting the minimum poll interval between
        /// attempts. It returns true on the first success. It returns false on cancellation, on an
        /// exception, or when a zero-timeout reauthentication shows up between attempts.
        /// </summary>
        private async Task<bool> RecoverSession(CancellationToken token)
        {
            var recoverSessionInstance = System.Guid.NewGuid();
            _logService.LogInfo($"Begin recover the session instance {recoverSessionInstance}");

            try
            {
                while (true)
                {
                    if (token.IsCancellationRequested)
                    {
                        _logService.LogInfo($"Recover session canceled instance {recoverSessionInstance}");
                        return false;
                    }

                    if (_authenticationState.State == "REAUTHENTICATE" && _authenticationState.Timeout == 0)
                    {
                        _logService.LogInfo($"Recover session canceled because of reauthentication");
                        return false;
                    }

                    _logService.LogInfo($"Renew/alloc IP {_configurationState.client_ip} instance {recoverSessionInstance}");
                    var renewResponse = await IpRenewOrAlloc(token);

                    if (renewResponse != null)
                    {
                        ProcessIpRenewResponse(renewResponse);
                        return true;
                    }

                    await Task.Delay(Constants.MIN_POLL_INTERVAL_MS, token);
                }
            }
            catch (OperationCanceledException ex)
            {
                _logService.LogInfo($"CanceledException {ex.Message}");
                // cancel session recover if canceled
            }
            catch (Exception ex)
            {
                _logService.LogError($"Exception {ex.ToString()}");
                // cancel session recover
            }

            _logService.LogInfo($"Exit session recovery");

            return false;
        }

        /// <summary>
        /// Returns true only for a client error that started a new registration, and PollTimer
        /// stops on that. A new configuration keeps the current key pair and is published. A 304
        /// only refreshes the ETag. A 5xx or other failure publishes NetworkError and polling
        /// continues. A null result changes nothing.
        /// </summary>
        private async Task<bool> PollConfiguration(CancellationToken token)
        { // return indicate if the session has failed
            var sessionFailed = false;
            var configResult = await GetConfiguration(_configurationState.IfNoneMatchEtag, _apiVersion, token);

            if (configResult != null)
            {
                if (configResult.Item1 != null)
                {
                    var config = configResult.Item1;

                    CheckConflictingIp(config.client_ip);

                    // The server configuration carries no keys, so the pair from registration is
                    // copied across. Without it the tunnel would lose its private key on every
                    // update.
                    config._keyPair = _configurationState._keyPair;
                    config.Status = "Registered";
                    _configurationState = config;
                    _configurationState.IfNoneMatchEtag = configResult.Item3;
                    _logService.LogInfo($"Got Etag {_configurationState.IfNoneMatchEtag}");

                    // For API version 2 update new Applications and Images
                    if (_apiVersion.Equals(DEFAULT_API_VERSION_V2))
                    {
                        if (_configurationState.ts.connection_profile.profile_mode != null && !_configurationState.ts.connection_profile.profile_mode.Equals(ProfileModeType.ts.ToString()))
                        {
                            await UpdateApplicationInfo(_configurationState, token);
                            UpdateStsApp();
                            // Publish the notification for new config
                            var state = new PubSubEventArgs<Configuration>(_configurationState, TunnelUpdateSettings.ConfigUpdate);
                            Publish(state);
                            await UpdateLogoInfo(_configurationState, token);
                        }
                        else
                        {
                            UpdateStsApp();
                            var state = new PubSubEventArgs<Configuration>(_configurationState, TunnelUpdateSettings.ConfigUpdate);
                            Publish(state);
                        }
                    }
                    else
                    {
                        // Publish the notification for new config
                        var state = new PubSubEventArgs<Configuration>(_configurationState, TunnelUpdateSettings.ConfigUpdate);
                        Publish(state);
                    }
                }
                else if (configResult.Item2.httpErrorCode == 304)
                {
                    // Data not modified
                    // Update the new etag if there is any changes
                    if (!string.IsNullOrEmpty(configResult.Item3))
                    {
                        _logService.LogInfo($"Data not changed, update Etag to {configResult.Item3}");
                        _configurationState.IfNoneMatchEtag = configResult.Item3;
                    }
                }
                else if (configResult.Item2.httpErrorCode == 422)
                {
                    // A 422 suggests the session lost its IP, for example after sleep. StopPolling
                    // cancels the token this poll runs under, which ends the calling PollTimer,
                    // and ResumePolling then starts fresh loops.
                    _logService.LogInfo($"Poll Configuration failed with {configResult.Item2.httpErrorCode}, resuming from sleep/logoff? Try recover the session (allocate IP)");
                    StopPolling();
                    await ResumePolling();
                }
                else if (configResult.Item2.httpErrorCode == 403)
                {
                    _logService.LogInfo($"Poll Configuration failed with {configResult.Item2.httpErrorCode} ,code {configResult.Item2.code}");
                    // Only the codes notIPOwner and noPolicy are handled. A 403 with any other
                    // code is logged and polling continues.
                    switch (configResult.Item2.code)
                    {
                        case "notIPOwner":
                            _logService.LogInfo($"Poll Configuration failed with {configResult.Item2.httpErrorCode}, resuming from sleep/logoff? Try recover the session (allocate IP)");
                            StopPolling();
                            await ResumePolling();
                            break;
                        case "noPolicy":
                            var state = new PubSubEventArgs<Configuration>(
                                            new Configuration() { Status = "AccessForbidden" },
                                            TunnelUpdateSettings.ConfigAccessForbidden);
                            Publish(state);
                            StopPolling();
                            // Throwing cancellation ends PollTimer, or the probe handler's single
                            // poll, without running the generic exception path, which would
                            // register again.
                            throw new OperationCanceledException(token);
                    }
                }
                else if (configResult.Item2.httpErrorCode >= (int)HttpStatusCode.BadRequest &&
                    configResult.Item2.httpErrorCode < (int)HttpStatusCode.InternalServerError)
                {
                    _logService.LogInfo($"Get configuration session error {configResult.Item2.httpErrorCode}, begin new provisioning workflow");

                    // Trigger the new provisioning workflow
                    // Don't reset _sessionToken. That state data is maintained separately in the Session service
                    BeginNewProvisioningWorkflow();

                    var state = new PubSubEventArgs<Configuration>(
                                                        new Configuration { Status = StatusFromHttpError(configResult.Item2.httpErrorCode) },
                                                        TunnelUpdateSettings.SessionError);
                    Publish(state);
                    sessionFailed = true;
                }
                else
                {
                    _logService.LogInfo($"Get configuration network/server error {configResult.Item2.httpErrorCode}");
                    var state = new PubSubEventArgs<Configuration>(
                                                        new Configuration { Status = "NetworkError" },
                                                        TunnelUpdateSettings.NetworkError);
                    Publish(state);
                }
            }
            return sessionFailed;
        }

        #endregion

        #region Provisioning

        /// <summary>
        /// Normalizes the service result into (configuration, error, ETag). A 304 and any error
        /// carrying a message both return a null configuration together with the error and ETag. A
        /// null service result gives null. Callers branch on Item1 first and then on
        /// Item2.httpErrorCode.
        /// </summary>
        private async Task<Tuple<Configuration, ErrorResponse, string>> GetConfiguration(string ifNoneMatch, string apiVersion, CancellationToken token)
        {
            Tuple<Configuration, ErrorResponse, string> result;
            result = await _provisioningService.GetConfiguration(ifNoneMatch, apiVersion, token);

            if (result != null)
            {
                var error = result.Item2;

                if (error.httpErrorCode == (int)HttpStatusCode.NotModified)
                {
                    _logService.LogInfo($"Get configuration success, data not modified");
                    return Tuple.Create<Configuration, ErrorResponse, string>(null, error, result.Item3);
                }

                if (!string.IsNullOrEmpty(error.message))
                {
                    _logService.LogError($"Configuration error response{error.ToString()}");
                    return Tuple.Create<Configuration, ErrorResponse, string>(null, error, result.Item3);
                }

                _logService.LogInfo($"Get configuration success");
                return Tuple.Create<Configuration, ErrorResponse, string>(result.Item1, result.Item2, result.Item3);
            }

            return null;
        }

        /// <summary>
        /// Uses the plain HTTP client, not the proxied one, because the proxy is not known yet. It
        /// retries at the minimum poll interval on null responses and server errors. It returns on
        /// success or on any client error, invalidAuthToken or invalidUser, and returns (null,
        /// null) after cancellation or an exception.
        /// </summary>
        private async Task<(BootstrapResponse, ErrorResponse)> BootstrapProxyAddress(string baseUrl, string authToken, CancellationToken token)
        {
            var provisioningService = new ProvisioningService(HttpService.GetInstance.HttpClient, baseUrl);
            try
            {
                while (true)
                {
                    _logService.LogInfo($"Start bootstrap");

                    var bootstrapResponse = await provisioningService.Bootstrap(authToken, token);
                    token.ThrowIfCancellationRequested();
                    if (bootstrapResponse != null)
                    {
                        var error = bootstrapResponse.Item2;

                        if (!string.IsNullOrEmpty(error.code))
                        {
                            _logService.LogError($"Bootstrap failed. ErrorResponse={error?.ToString()}");

                            // && binds tighter than ||, so this reads as (400 to 499) or
                            // invalidAuthToken or invalidUser. For example, a 503 with code
                            // invalidUser returns at once, while a 503 with any other code is
                            // retried.
                            if (error.httpErrorCode >= (int)HttpStatusCode.BadRequest &&
                                error.httpErrorCode < (int)HttpStatusCode.InternalServerError ||
                                error.code.Equals("invalidAuthToken") ||
                                error.code.Equals("invalidUser"))
                            {
                                return (bootstrapResponse.Item1, bootstrapResponse.Item2);
                            }
                        }
                        else // bootstrap success
                        {
                            _logService.LogInfo($"Bootstrap success");
                            return (bootstrapResponse.Item1, bootstrapResponse.Item2);
                        }
                    }

                    await Task.Delay(Constants.MIN_POLL_INTERVAL_MS, token);
                }
            }
            catch (OperationCanceledException ex)
            {
                _logService.LogInfo($"CanceledException {ex.Message}");
                // exit the loop if cancellation token is canceled
            }
            catch (Exception ex)
            {
                _logService.LogError($"Exception {ex.ToString()}");
                // exit the loop
            }

            _logService.LogInfo($"Exit bootstrap loop");
            return (null, null);
        }

        /// <summary>
        /// Maps a register response to what StartPolling's loop expects. (response, error) means
        /// success, or a retryable key problem. (null, null) means a network or server error, to
        /// wait and retry. OperationCanceledException means a fatal client error, published first
        /// as AccessForbidden or SessionError.
        /// </summary>
        private async Task<(RegisterResponse,ErrorResponse)> Register(RegisterRequest registerRequest, string authToken,
            string apiVersion, CancellationToken token, bool reuseKeys = false)
        {
            _logService.LogInfo($"Start Register");
            // The base URL is applied again on every attempt because _baseUrl can change while the
            // register loop is running.
            _provisioningService.BaseUrl = _baseUrl;
            var regResponse = await _provisioningService.Register(registerRequest, authToken, apiVersion, token);
            token.ThrowIfCancellationRequested();

            // If the request fails, treat it as a network timeout
            if(regResponse == null)
            {
                // network error
                PubSubEventArgs<Configuration> state = new PubSubEventArgs<Configuration>(
                                                new Configuration { Status = "NetworkError" },
                                                TunnelUpdateSettings.NetworkError);
                Publish(state);
                return (null, null);
            }

            var error = regResponse.Item2;
            if (!string.IsNullOrEmpty(error.code))
            {
                _logService.LogError($"Register failed. ErrorResponse={error?.ToString()}");

                if (error.httpErrorCode >= (int)HttpStatusCode.BadRequest &&
                    error.httpErrorCode < (int)HttpStatusCode.InternalServerError ||
                    error.code.Equals("invalidAuthToken") ||
                    error.code.Equals("invalidUser"))
                {
                    var statevalue = new Configuration();

                    // Checked in order, first match wins. 401 or invalidAuthToken gives
                    // InvalidToken, 404 gives NoSession, 422 gives InvalidPublicKey, and
                    // invalidUser with any other status gives InvalidUser. For example, a 401 with
                    // invalidUser becomes InvalidToken. That status is used only when the error is
                    // not handed back to the loop below.
                    if (error.httpErrorCode == 401 || error.code.Equals("invalidAuthToken"))
                        statevalue.Status = "InvalidToken";
                    else if (error.httpErrorCode == 404) // Not found
                        statevalue.Status = "NoSession";
                    else if (error.httpErrorCode == 422)
                        statevalue.Status = "InvalidPublicKey";
                    else if (error.code.Equals("invalidUser"))
                        statevalue.Status = "InvalidUser";
                    else
                        statevalue.Status = "NoSession";

                    // If reuse keys is true and server "wants" new ones, don't raise an error here but
                    // instead let StartPolling loop and resubmit without keys. This error
                    // doesn't always imply trouble up the chain such as re-auth.  For example its
                    // always a 422 if session is terminated like server upgrade
                    if((error.httpErrorCode == 422) ||
                       (error.httpErrorCode == 401 && reuseKeys == true && error.code != null && error.code.ToLower().Equals("invalidUser".ToLower())))
                    {
                        return (regResponse.Item1, regResponse.Item2);
                    }

                    if (error.httpErrorCode == 403)
                    {
                        statevalue.Status = "AccessForbidden";
                        var state = new PubSubEventArgs<Configuration>(
                                            statevalue,
                                            TunnelUpdateSettings.ConfigAccessForbidden);
                        Publish(state);
                        throw new OperationCanceledException(token);
                    }

                    PubSubEventArgs<Configuration> sessionErrorState = new PubSubEventArgs<Configuration>(
                                                        statevalue,
                                                        TunnelUpdateSettings.SessionError);
                    Publish(sessionErrorState);

                    // Throw cancellation exception since we are registering
                    // now and can't continue with old parameters.
                    throw new OperationCanceledException(token);
                }

                PubSubEventArgs<Configuration> networkErrorState = new PubSubEventArgs<Configuration>(
                                               new Configuration { Status = "NetworkError" },
                                               TunnelUpdateSettings.NetworkError);
                Publish(networkErrorState);

                return (null, null);
            }

            _logService.LogInfo($"Register success");
            return (regResponse.Item1, regResponse.Item2);
        }

        /// <summary>
        /// Allocates a new IP when the lease has already expired, otherwise renews the current one.
        /// A renew refused with 204, or any request refused with 422 or 403, is retried once as an
        /// allocation. A null response or a client or "invalid" error starts a new registration and
        /// returns null. Other errors return null so the caller retries.
        /// </summary>
        private async Task<IPRenewResponse> IpRenewOrAlloc(CancellationToken token)
        {
            var doAlloc = RenewTimerExpires(_configurationState.client_ip_expiry);
            var response = doAlloc ?
                           await _provisioningService.AllocateIpAddress(token) :
                           await _provisioningService.RenewIpAddress(_configurationState.client_ip, token);

            if (response == null)
            {
                // network error
                BeginNewProvisioningWorkflow();
                return null;
            }

            var error = response.Item2;
            if (!string.IsNullOrEmpty(error.code))
            {
                // 204 triggers allocation only after a renew, so an allocation answered with 204
                // is not retried.
                if ((!doAlloc && error.httpErrorCode == 204) ||
                    error.httpErrorCode == 422 ||
                    error.httpErrorCode == 403)
                {
                    _logService.LogInfo($"Renew IP failed with {error.httpErrorCode}, try allocate IP");
                    doAlloc = true;
                    response = await _provisioningService.AllocateIpAddress(token);

                    if (response == null)
                    {
                        // network error
                        BeginNewProvisioningWorkflow();
                        return null;
                    }

                    error = response.Item2;
                }

                if (!string.IsNullOrEmpty(error.code))
                {
                    // && binds tighter than ||, so any 4xx, or any code that contains "invalid"
                    // whatever its status, restarts provisioning.
                    if (error.httpErrorCode >= (int)HttpStatusCode.BadRequest &&
                        error.httpErrorCode < (int)HttpStatusCode.InternalServerError ||
                        error.code.Contains("invalid"))
                    {
                        _logService.LogInfo($"session/auth failure {error.httpErrorCode}");
                        BeginNewProvisioningWorkflow();
                        return null;
                    }

                    // otherwise, treat it as a network error
                    return null;
                }
            }

            CheckConflictingIp(response.Item1.client_ip);
            _logService.LogInfo(doAlloc ? "Allocate" : "Renew IP success");

            return response.Item1;
        }

        /// <summary>
        /// Sends pending events in batches of at most 49 until the queue is empty or a response
        /// stops it. A 200 removes the sent batch. A 413 halves the batch and retries: 49, 24, 12,
        /// 6, 3, 1, then 0, which ends the loop. A 404 or 401 clears the queue. Any other failure
        /// leaves the events for the next send.
        /// </summary>
        private async Task SendEventLogs(CancellationToken token)
        {
            _logService.LogInfo($"Start send event log");
            try
            {
                var maxClientEventsSend =  49;

                while (_clientEventsState.ClientEvents.Count > 0)
                {
                    lock (_clientEventsState.GlobalLock)
                    {
                        _isSendingClientEvent = true;
                        // Each pass takes a fresh snapshot under the lock, so after a 413 the
                        // smaller batch is taken again from the current queue.
                        _sendingClientEvents = _clientEventsState.Clone<EventLogs>().ClientEvents;
                        if (_sendingClientEvents.Count > maxClientEventsSend)
                        {
                            _sendingClientEvents = _sendingClientEvents.Take(maxClientEventsSend).ToList();
                        }
                    }

                    if (_authenticationState != null)
                    {
                        // If the session becomes unusable during draining, the remaining events
                        // are discarded rather than kept for a later session.
                        if (_authenticationState.State.Equals("UNAUTHENTICATED") ||
                           (_authenticationState.State.Equals("REAUTHENTICATE") && _authenticationState.Timeout == 0))
                        {
                            // Do not post event logs when authentication state is unauthenticated
                            _logService.LogInfo($"There is no session token existing to send events");
                            _clientEventsState.ClientEvents.Clear();
                            _isSendingClientEvent = false;
                            return;
                        }
                    }

                    var response = await _provisioningService.Events(_sendingClientEvents, DEFAULT_API_VERSION_V1, token);
                    if (response != null && response.httpErrorCode.Equals(200))
                    {
                        // clean _clientEventsState.ClientEvents when there is no events retained to send
                        lock (_clientEventsState.GlobalLock)
                        {
                            // Removal is by uuid, not by position, so events that publishers
                            // appended while the request was in flight stay queued.
                            _clientEventsState.ClientEvents.RemoveAll(global => _sendingClientEvents.Any(local => local.uuid == global.uuid));
                        }
                    }
                    else if (response != null && response.httpErrorCode.Equals(404))
                    {
                        _logService.LogError($"Send event log failed. ErrorResponse={response.httpErrorCode.ToString()}");
                        _clientEventsState.ClientEvents.Clear();
                        // Listeners receive the now-empty queue with this action name, which tells
                        // them the server has no event endpoint.
                        var state = new PubSubEventArgs<EventLogs>(_clientEventsState, "Event api not available");
                        Publish(state);
                        break;
                    }
                    else if (response != null && response.httpErrorCode.Equals(413))
                    {
                        _logService.LogError($"Send event log failed due to request entity being too large.");
                        maxClientEventsSend = (maxClientEventsSend / 2);
                        if (maxClientEventsSend > 0)
                        {
                            continue;
                        }
                        else
                        {
                            _logService.LogError("Invalid event count in SendEventLogs");
                            break;
                        }
                    }
                    else if (response != null && response.httpErrorCode.Equals(401))
                    {
                        _logService.LogInfo($"session/auth failure {response.httpErrorCode}");
                        _clientEventsState.ClientEvents.Clear();
                        _isSendingClientEvent = false;
                        // The queue is cleared and the flag reset before provisioning restarts,
                        // because events from this session cannot be sent under a new one.
                        BeginNewProvisioningWorkflow();
                        return;
                    }
                    else
                    {
                        _logService.LogInfo($"Send event log fail, retry in next send");
                        // network/500 error etc.
                        break;
                    }
                }
                _isSendingClientEvent = false;
            }
            catch(Exception ex)
            {
                _isSendingClientEvent = false;
                _logService.LogInfo($"Send Event throw exception: {ex.ToString()}");
            }
        }

        private async Task<ErrorResponse> Logout(CancellationToken token)
        {
            return await _provisioningService.Logout(token);
        }

        /// <summary>
        /// Adds every available app that is not yet in the configuration, marked as not applicable,
        /// and creates the list when it is null. Apps already present, including duplicates within
        /// the response, are skipped. A null or non-200 response leaves the configuration
        /// unchanged.
        /// </summary>
        private async Task UpdateApplicationInfo(Configuration configuration, CancellationToken cancellationToken)
        {
            var response = await _provisioningService.GetAvailableApps(cancellationToken);

            if (response != null && response.Item2.httpErrorCode == 200)
            {
                foreach (var availableApp in response.Item1)
                {
                    var app = new AppData()
                    {
                        id = availableApp.id,
                        name = availableApp.name,
                        logo_hash = availableApp.logo_hash,
                        IsApplicable = false,
                        postures = availableApp.postures
                    };

                    if (configuration.applications != null)
                    {
                        if (configuration.applications.FirstOrDefault(a => a.id == app.id) == null)
                        {
                            configuration.applications.Add(app);
                        }
                    }
                    else
                    {
                        configuration.applications = new List<AppData>();
                        configuration.applications.Add(app);
                    }
                }
            }
        }

        /// <summary>
        /// Requests icons only for apps whose logo hash is not cached and is not null, in batches
        /// of five. For example, 12 missing logos give requests of 5, 5 and 2. The same request
        /// object is reused, and it is cleared only after each awaited batch completes.
        /// </summary>
        private async Task UpdateLogoInfo(Configuration configuration, CancellationToken token)
        {
            if (configuration.applications != null)
            {
                var limitListSize = 5;
                var listAppIcons = new ListAppIcons() { app_ids = new List<string>() };
                foreach (var app in configuration.applications)
                {
                    if (!_imageCacheService.IsLogoExistsInCache(app.logo_hash))
                    {
                        if (app.logo_hash != null)
                        {
                            listAppIcons.app_ids.Add(app.id);
                        }
                        if (listAppIcons.app_ids.Count >= limitListSize)
                        {
                            await HandleAppIconData(listAppIcons, token);
                            listAppIcons.app_ids.Clear();
                        }
                    }
                }

                if (listAppIcons.app_ids.Count > 0)
                {
                    await HandleAppIconData(listAppIcons, token);
                }
            }
        }

        /// <summary>
        /// Saves each icon the server could fetch. If at least one save succeeds, it publishes
        /// LogoUpdate with the list of saved hashes. Icons that failed to fetch or to save are only
        /// logged.
        /// </summary>
        private async Task HandleAppIconData(ListAppIcons listAppIcons, CancellationToken token)
        {
            var response = await _provisioningService.GetAppIcon(listAppIcons, token);

            var logoChanged = new List<string>();

            if (response != null && response.Item2.httpErrorCode == 200)
            {
                foreach (var logo in response.Item1)
                {
                    if (!logo.logo_fetch_failed)
                    {
                        var result = _imageCacheService.SaveLogoInCache(logo.logo_hash, logo.logo);
                        if (!result)
                        {
                            _logService.LogInfo($"Save logo icon failed. Logo id: {logo.id}");
                        }
                        else
                        {
                            _logService.LogInfo($"Save logo icon successfully. Logo id: {logo.id}");
                            logoChanged.Add(logo.logo_hash);
                        }
                    }
                    else {
                        _logService.LogInfo($"Failed to fetch. Logo id: {logo.id}");
                    }
                }
                lock (_configurationState.logosChanged)
                {
                    if (logoChanged.Count > 0)
                    {
                        // logosChanged is replaced, not appended to, so listeners see only the
                        // hashes from this batch.
                        _configurationState.logosChanged = logoChanged;
                        _logService.LogInfo($"Publish configuration for logo update");
                        var state = new PubSubEventArgs<Configuration>(_configurationState, TunnelUpdateSettings.LogoUpdate);
                        Publish(state);
                    }
                }
            }
            else
            {
                _logService.LogInfo($"Get AppIcon data fail");
            }
        }
        #endregion

        #region STS Support

        /// <summary>
        /// Adds, updates or removes the STS entry in _configurationState.applications and returns
        /// whether it is present afterwards. STS is on only when all of these hold: the profile is
        /// not mpa, STS ports exist in the registry or the policy, the trusted-network rule does
        /// not disable steering, the session is usable, and the tunnel is neither Paused nor
        /// Disabled.
        /// </summary>
        private bool UpdateStsApp()
        {
            if (_configurationState == null || _configurationState.ts == null || _configurationState.ts.connection_profile == null)
            {
                return false;
            }

            // The registry holds a comma-separated port list. It may be missing, in which case
            // only the policy's steering list can enable STS.
            var stsPorts = _registryService.LoadFromRegistry("SOFTWARE\\Sytevik Security\\Sytevik Security Client\\Settings\\STS", "Ports");

            var profileMode = _configurationState.ts.connection_profile.profile_mode;
            var stsEnabled = profileMode != ProfileModeType.mpa.ToString() &&
                             !(string.IsNullOrEmpty(stsPorts) &&
                               (_configurationState?.ts?.connection_profile?.selective_traffic_steering?.Count ?? 0) == 0) &&
                             !(_deviceStatus.NetworkStatus.IsTrustedNetwork &&
                               _configurationState.ts.connection_profile.trusted_network_settings.disable_capability.traffic_steering) &&
                             _authenticationState.State != "UNAUTHENTICATED" &&
                             !(_authenticationState.State == "REAUTHENTICATE" && _authenticationState.Timeout == 0) &&
                             _tunnelState.Info.Status != "Paused" &&
                             _tunnelState.Info.Status != "Disabled";

            if (stsEnabled == false)
            {
                // applications must be non-null here, or Find throws. The STS entry is removed by
                // id, because a configuration cloned from the store holds a copy of stsApp.
                if (_configurationState.applications.Find(i => i.id == stsApp.id) != null)
                {
                    _logService.LogInfo($"Remove sts app");
                    _configurationState.applications.RemoveAll(i => i.id == stsApp.id);
                    return false;
                }

                return false;
            }

            var applicationAccess = new ApplicationAccess();
            applicationAccess.sts_access = new NetworkAccess();
            applicationAccess.sts_access.initialization_mode = InitializationModeType.always_on.ToString();
            applicationAccess.sts_access.authentication_timeout = new AuthenticationTimeoutApplication();
            applicationAccess.sts_access.authentication_timeout.no_timeout = true;
            stsApp.application_access = applicationAccess;

            var filter = new[] { ',' };

            var stsPortList = stsPorts?.Split(filter);
            var destinationList = new HashSet<DestinationDetails>();
            if(stsPortList != null)
            {
                // Entries that do not parse as integers are skipped. For example, "443, 80, x"
                // yields TCP 443, UDP 443 and TCP 80.
                foreach (var portEntry in stsPortList)
                {
                    // Parse individual access entry
                    int port = 0;
                    if (Int32.TryParse(portEntry.Trim(), out port))
                    {
                        // Add both the TCP and UDP destinations for HTTPS
                        destinationList.Add(new DestinationDetails
                        {
                            protocol = "TCP",
                            ports = port.ToString(),
                            destination = "0.0.0.0/0", //Ignore prefix in sts_ports registry
                        });

                        if (port == 443)
                        {
                            destinationList.Add(new DestinationDetails
                            {
                                protocol = "UDP",
                                ports = port.ToString(),
                                destination = "0.0.0.0/0", //Ignore prefix in sts_ports registry
                            });
                        }
                    }
                }
            }

            // A policy without a steering list adds no entries here.
            foreach (var app in _configurationState?.ts?.connection_profile?.selective_traffic_steering ?? new List<DestinationDetails>())
            {
                destinationList?.Add(new DestinationDetails
                {
                    protocol = app.protocol,
                    ports = app.ports,
                    destination = "0.0.0.0/0",
                });
            }

            var destinationDetailList = new List<DestinationDetails>(destinationList);

            applicationAccess.sts_access.destination_details = destinationDetailList;

            // An entry already in the list, for example a copy restored from the store, is updated
            // in place and not added a second time.
            var existingStsApp = _configurationState.applications.Find(i => i.id == stsApp.id);
            if (existingStsApp == null)
            {
                _configurationState.applications.Add(stsApp);
            }
            else
            {
                existingStsApp.application_access = applicationAccess;
            }

            return true;
        }

        /// <summary>
        /// Watches the STS Ports registry value through a WMI RegistryValueChangeEvent query.
        /// Backslashes are doubled again inside the WQL string literal, which expects them escaped.
        /// If starting the watcher fails, the error is only logged, and STS then changes only when
        /// other events call UpdateStsApp.
        /// </summary>
        private void SubcribeStsChangeEvent()
        {
            try
            {
                var stsRegistryQuery = new WqlEventQuery("SELECT * FROM RegistryValueChangeEvent WHERE Hive = 'HKEY_LOCAL_MACHINE'AND KeyPath = 'SOFTWARE\\\\Sytevik Security\\\\Sytevik Security Client\\\\Settings\\\\STS' AND ValueName='Ports'");
                _stsWatcher = new ManagementEventWatcher(stsRegistryQuery);
                _stsWatcher.EventArrived += new EventArrivedEventHandler(Watcher_EventStsChanged);
                // The watcher is kept so StopProcessing can stop it; a restart starts a new one.
                _stsWatcher.Start();
            }
            catch (Exception ex)
            {
                _logService.LogError("An error occurred while trying to receive an event: " + ex.Message);
            }
        }

        /// <summary>
        /// Publishes ConfigUpdate on every registry change, even when UpdateStsApp finds nothing to
        /// change or returns false.
        /// </summary>
        private void Watcher_EventStsChanged(object sender, EventArrivedEventArgs e)
        {
            UpdateStsApp();
            var state = new PubSubEventArgs<Configuration>(_configurationState, TunnelUpdateSettings.ConfigUpdate);
            Publish(state);
        }

         #endregion STS Support

        #region Utils

        /// <summary>
        /// True once the expiry is in the past. For example, an expiry 5 seconds ago gives -5000 ms
        /// and true, while an expiry exactly now gives 0 and false. IpRenewOrAlloc uses this to
        /// choose allocation over renewal.
        /// </summary>
        private static bool RenewTimerExpires(DateTime expiredTime)
        {
            var utcTime = DateTime.Now.ToUniversalTime();
            var remainingTime = expiredTime.Subtract(utcTime);
            var remainingMilliseconds = (int)remainingTime.TotalMilliseconds;

            if (remainingMilliseconds >= 0)
                return false;
            else
                return true;
        }

        // This method calculates a polling interval as 80% of time until the 'expiredTime'.
        private static int CalculateInterval(DateTime expiredTime)
        {
            var utcTime = DateTime.Now.ToUniversalTime();
            var remainingTime = expiredTime.Subtract(utcTime);
            var remainingMilliseconds = (int)remainingTime.TotalMilliseconds;
            // Subtracts 20% of the remaining time, truncated. For example, 100000 ms remaining
            // gives 100000 - 20000 = 80000 ms. Zero or negative remaining time gives 0, which
            // IpRenewTimer treats as an expired lease.
            var pollInterval = remainingMilliseconds - (int)(remainingMilliseconds * 0.2);
            if (pollInterval < 0) //timer has expired
                return 0;

            return pollInterval;
        }

        /// <summary>
        /// Returns 0 when less than one interval remains before the session expiry, so PostureCheck
        /// stops before a request could outlive the session. Profiles without a session timeout
        /// always get the interval.
        /// </summary>
        private static int GetNextIntervalPostureCheck(DateTime expiredTime, bool isNoSessionExpiredTimeout, int interval)
        {
            if (isNoSessionExpiredTimeout)
            {
                return interval;
            }

            var utcTime = DateTime.Now.ToUniversalTime();
            var remainingTime = expiredTime.Subtract(utcTime);

            //timer has expired
            if (remainingTime.TotalMilliseconds < interval)
            {
                return 0;
            }

            return interval;
        }

        /// <summary>
        /// 5xx gives NetworkError, 200 and 304 give Registered, 404 gives NoSession, 401 gives
        /// InvalidToken and 403 gives SessionExpired. Every other code gives NoSession.
        /// </summary>
        private static string StatusFromHttpError(int error)
        {
            if (error >= 500)
            {
                return "NetworkError";
            }
            else if (error == 200 || error == 304)
            {
                return "Registered";
            }
            switch (error)
            {
                case 404:
                    return "NoSession";
                case 401:
                    return "InvalidToken";
                case 403:
                    return "SessionExpired";
                default:
                    return "NoSession";
            }
        }

        /// <summary>
        /// Clears only _sessionToken. The login token, the configuration, and the token already set
        /// on the provisioning service are kept. With the field null, the posture and device
        /// handlers skip their session work.
        /// </summary>
        private void ResetSessionRecords()
        {
            _logService.LogInfo($"Reset session records");
            _sessionToken = null;
        }

        /// <summary>
        /// Runs StartPolling detached and without key reuse, so a fresh key pair is registered.
        /// StartPolling first cancels every loop, including the one that called this.
        /// </summary>
        private void BeginNewProvisioningWorkflow()
        {
            ResetSessionRecords();
            Task.Run(() => StartPolling());
        }

        private void CheckConflictingIp(string ip)
        {
            if (ip.Equals(DeviceManager.GetInstance.LocalInterfaceAddress))
            {
                // This could happen because of the proxy issue or network adapter issue (internet connected but can't get out through proxy).
                _logService.LogInfo("Conflicting ip " + ip);
            }
        }

        private static string NormalizeProxyUrl(string proxy)
        {
            var proxyUrl = proxy.StartsWith("http") ? proxy : "http://" + proxy;
            UriBuilder uriBuilder = new UriBuilder(proxyUrl);
            if (!proxyUrl.Contains(":" + uriBuilder.Port.ToString()))
            {
                uriBuilder.Port = DEFAULT_PROXY_PORT;
            }
            return uriBuilder.ToString();
        }

        /// <summary>
        /// True when the session never times out. That holds for mpa, and for all or ts when
        /// reauthentication_timeout.no_timeout is set. Every other mode returns false. PostureCheck
        /// uses this to skip the session-expiry cutoff.
        /// </summary>
        private bool IsNoSessionExpiredTimeOut()
        {
            ProfileModeType profileMode;
            // If parsing fails, profileMode keeps the enum default. That default is then matched by
            // the switch like any parsed value.
            Enum.TryParse(_configurationState.ts.connection_profile.profile_mode, out profileMode);
            switch (profileMode)
            {
                case ProfileModeType.all:
                case ProfileModeType.ts:
                    if (_configurationState.ts.connection_profile.reauthentication_timeout.no_timeout)
                    {
                        return true;
                    }
                    break;
                case ProfileModeType.mpa:
                    return true;
            }

            return false;
        }

        #endregion
    }
}
