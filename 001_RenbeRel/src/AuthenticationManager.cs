/*
 * Tracks the user's CPS session and MPA session and republishes the shared Authentication model
 * whenever either one changes. It subscribes to tunnel, configuration, registration, flow data, UI
 * command and tamper-proof events. Each handler edits the private cloned state, recomputes
 * remaining time from Unix-second deadlines kept in secure storage, and publishes the model with
 * an action string. Two background timer tasks, one per session kind, each owned through its own
 * CancellationTokenSource field, first wait until a warning window before the deadline and then
 * until the deadline, publishing an "about to expire" state and then an "expired" state. The order
 * of calls matters: StartProcessing subscribes and clones the stored state, and a TamperProof
 * "Start" or "AuthenticationManager" action then runs Start, which restores that state or creates
 * a new one.
 */
using RenbeRel.Models;
using RenbeRel.Services;
using RenbeRel.Services.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static RenbeRel.Services.ServiceStatusController;
using Service = RenbeRel.Service;
using Authentication = RenbeRel.Models.Authentication;
using State = RenbeRel.Models.State;
using Configuration = RenbeRel.Models.Configuration;
using UserProfile = RenbeRel.Models.UserProfile;

namespace RenbeRel
{
    /// <summary>
    /// Handles user authentication flow and registration flow.
    /// </summary>
    public sealed class AuthenticationManager : ControllerBase<AuthenticationManager>
    {
        /// <summary>
        /// Will be cancel when a new cps reauthentciate timer started or receive event logout or configuration update
        /// </summary>
        CancellationTokenSource _reauthTimerCancelTokenSource;
        /// <summary>
        /// Cancels the running MPA timer task. HandleMPATimer replaces it each time it schedules a
        /// new timer and sets it to null when no application needs one, so it may hold null or a
        /// source that is already cancelled and disposed.
        /// </summary>
        CancellationTokenSource _reauthMpaTimerCancelTokenSource;
        /// <summary>
        /// private state of this class
        /// </summary>
        private Authentication _authenticationState;
        /// <summary>
        /// The last configuration accepted by a ConfigUpdate event or restored at start. It is null
        /// before restore and again after logout, and app commands are ignored while it is null.
        /// UpdateMpaMode compares it against the incoming configuration before it is replaced.
        /// </summary>
        private Configuration _configurationState;
        /// <summary>
        /// Latest per-application flow snapshot. Every FlowData event replaces it, and launch
        /// commands and tunnel wake events read it.
        /// </summary>
        private FlowData _flowDataState;

        /// <summary>
        /// The period of time we want to notify CPS session is about to expired
        /// </summary>
        const int PeriodExpireTime = 300;

        /// <summary>
        /// re-auth cps period
        /// </summary>
        private ReauthenticationTimeout _reauthenticationTimeout = new ReauthenticationTimeout();

        /// <summary>
        /// re-auth mpa period in connection profile
        /// </summary>
        private ReauthenticationTimeout _reauthenticationMpaTimeout = new ReauthenticationTimeout();


        readonly ILogService _logService = RenbeRel.Services.Logging.LogService.GetInstance;
        /// <summary>
        /// Assigned only in Initialize on a non-restart start, scoped to the logged-in user's SID.
        /// Every stored deadline and timestamp read or written below goes through this instance.
        /// </summary>
        ISecureStorageService _secureStorageService;


        /// <summary>
        /// Contain id of all expired apps
        /// </summary>
        private readonly List<string> _appExpired = new List<string>();

        /// <summary>
        /// Singleton constructor
        /// </summary>
        private AuthenticationManager()
        {

        }

        /// <summary>
        /// Restore states
        /// </summary>
        /// <param name="restart"></param>
        private void Initialize(bool restart)
        {
            // On a restart the fields keep the values they already hold. Because of the
            // null-conditional clones, a missing entry in the store leaves its field null, and
            // Start treats that as nothing to restore.
            if (!restart)
            {
                _secureStorageService = new SecureStorageService(TamperProofingManager.GetLoginUserSid());
                //We don't want this view to be affected by Controller changes whilst the view is loaded, so we clone the data model
                _configurationState = StateStore.GetInstance.ConfigurationData?.Clone();

                //We don't want this view to be affected by Controller changes whilst the view is loaded, so we clone the data model
                _authenticationState = StateStore.GetInstance.AuthenticationData?.Clone();

                //We don't want this view to be affected by Controller changes whilst the view is loaded, so we clone the data model
                _flowDataState = StateStore.GetInstance.FlowStateData?.Clone();
            }
        }

        /// <summary>
        /// Start preocessing events about authentication
        /// </summary>
        /// <param name="restart"></param>
        public override void StartProcessing(bool restart = false)
        {
            // The base start and all subscriptions come first, then Initialize, and the ready
            // signal goes out last, so the cloned state and the storage service already exist when
            // readiness is published.
            base.StartProcessing(restart);
            Subscribe(typeof(Tunnel));
            Subscribe(typeof(Configuration));
            Subscribe(typeof(RegisterResponse));
            Subscribe(typeof(FlowData));
            Subscribe(typeof(UICommandAppMessage));
            Subscribe(typeof(UICommandLoginMessage));
            Subscribe(typeof(UICommandLogoutMessage));
            Subscribe(typeof(TamperProof));
            Initialize(restart);
            PublishControllerReady();
        }

        /// <summary>
        /// Stop preocessing event about authentication
        /// </summary>
        public override void StopProcessing()
        {
            // Only the CPS timer source is cancelled here. The eight types unsubscribed are the
            // same eight that StartProcessing subscribed.
            base.StopProcessing();
            SafeCancelCancellationToken(_reauthTimerCancelTokenSource);
            UnSubscribe(typeof(Tunnel));
            UnSubscribe(typeof(Configuration));
            UnSubscribe(typeof(RegisterResponse));
            UnSubscribe(typeof(UICommandLoginMessage));
            UnSubscribe(typeof(UICommandAppMessage));
            UnSubscribe(typeof(UICommandLogoutMessage));
            UnSubscribe(typeof(TamperProof));
            UnSubscribe(typeof(FlowData));
        }
        #region UI command event handler part
        /// <summary>
        /// A successful login marks the CPS session authenticated with the new token and publishes
        /// at once. The MPA state is touched only when it was waiting for re-authentication, in
        /// which case the same login re-enables MPA and clears its expiry bookkeeping. Other MPA
        /// states are left as they were.
        /// </summary>
        protected override Task HandleUICommandLoginEvent(PubSub.PubSubEventArgs<UICommandLoginMessage> e)
        {
            _logService.LogInfo($"App login successfully with cps state " +
                $"{_authenticationState.State} -  mpa state {_authenticationState.mpa_state_info.mpa_state}");
            _authenticationState.Token = e.State.Params.Token;
            _authenticationState.State = Models.State.AUTHENTICATED;
            _authenticationState.Timeout = 0;
            // Zero here marks "registering": HandleMPATimer refuses to schedule anything until
            // HandleRegisterResponseEvent stamps a real time. Until then IsGlobalMpaSessionExpired
            // computes a window of 0 + timeout, which lies far in the past and so reads as
            // expired.
            _authenticationState.lastAuthetincationTime = 0;
            if (_authenticationState.mpa_state_info.mpa_state == MpaConstants.MSCAPP_MPA_REAUTHENTICATE)
            {
                _authenticationState.mpa_state_info.mpa_enable = true;
                _authenticationState.mpa_state_info.mpa_timeout = 0;
                _authenticationState.mpa_state_info.mpa_state = MpaConstants.MSCAPP_MPA_AUTHENTICATED;
                _authenticationState.mpa_state_info.totalExpiredAppSessions = 0;
                _appExpired.Clear();
            }
            PubSub.PubSubEventArgs<Models.Authentication> publish = new PubSub.PubSubEventArgs<Models.Authentication>(_authenticationState);
            this.Publish(publish);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Dispatches on the string Params.Type. The three checks are separate ifs, but a command
        /// carries one Type, so at most one block does any work. Nothing happens until a valid
        /// configuration is held.
        /// </summary>
        protected override Task HandleUICommandAppEvent(PubSub.PubSubEventArgs<UICommandAppMessage> e)
        {
            _logService.LogInfo("Handle UI Command App Event");
            if (_configurationState == null || _configurationState.isValid() == false)
                return Task.CompletedTask;

            // Enabling acts only when the connection profile mode is "all". Whether MPA comes back
            // authenticated or needing a login depends on the global window that
            // IsGlobalMpaSessionExpired measures from the last authentication time.
            if (e.State.Params.Type == "enable application access")
            {
                if (_configurationState.ts.connection_profile.profile_mode != null)
                {
                    if (_configurationState.ts.connection_profile.profile_mode.Equals(ProfileModeType.all.ToString()))
                    {
                        double currentTimeNow = GetCurrentTimeStamp();
                        _logService.LogInfo($"Check enable MPA with currentTimeNow {currentTimeNow}");

                        if (IsGlobalMpaSessionExpired() == false)
                        {
                            //check expire time with current time           
                            _logService.LogInfo("Enable MPA with mpa state is authenticated");
                            _authenticationState.mpa_state_info.mpa_enable = true;
                            _authenticationState.mpa_state_info.mpa_state = MpaConstants.MSCAPP_MPA_AUTHENTICATED;
                            // With the MPA flag false, this call only refreshes the CPS Timeout,
                            // and only when the CPS state is REAUTHENTICATE. The MPA countdown is
                            // then zeroed directly.
                            CalculateRemaingTimeOfAllSessions(_authenticationState, false);
                            _authenticationState.mpa_state_info.mpa_timeout = 0;
                            _authenticationState.mpa_state_info.totalExpiredAppSessions = 0;
                            _appExpired.Clear();

                            var publish = new PubSub.PubSubEventArgs<Models.Authentication>(_authenticationState, "Mpa auth data notify");
                            this.Publish(publish);
                        }
                        else
                        {
                            // mpa_enable is not set in this branch, so it keeps whatever value it
                            // had before.
                            _authenticationState.mpa_state_info.mpa_state = MpaConstants.MSCAPP_MPA_REAUTHENTICATE;
                            _logService.LogInfo("Enable MPA with mpa state is re-authenticate, user needs to login");
                            CalculateRemaingTimeOfAllSessions(_authenticationState, false);
                            _authenticationState.mpa_state_info.mpa_timeout = 0;
                            var publish = new PubSub.PubSubEventArgs<Models.Authentication>(_authenticationState, "Mpa auth data notify");
                            this.Publish(publish);
                        }
                    }
                }
            }

            if (e.State.Params.Type == "disable application access")
            {
                if (_configurationState.ts.connection_profile.profile_mode != null)
                {
                    if (_configurationState.ts.connection_profile.profile_mode == ProfileModeType.all.ToString())
                    {
                        _logService.LogInfo("Disable MPA");
                        // Disabling cancels the MPA timer first so it cannot publish after MPA has
                        // been switched off, then resets every MPA field and the list of expired
                        // apps.
                        SafeCancelCancellationToken(_reauthMpaTimerCancelTokenSource);
                        _authenticationState.mpa_state_info.mpa_enable = false;
                        _authenticationState.mpa_state_info.mpa_state = MpaConstants.MSCAPP_MPA_UNAUTHENTICATED;
                        _authenticationState.mpa_state_info.mpa_timeout = 0;
                        _authenticationState.mpa_state_info.totalExpiredAppSessions = 0;
                        _appExpired.Clear();

                        if (_authenticationState.State == State.REAUTHENTICATE)
                        {
                            // When the CPS session is inside its warning window, the published
                            // model carries the current remaining seconds recomputed from the
                            // stored deadline.
                            int reAuthenticationTimeout = CalculateRemainingTimeCpsSession();
                            _authenticationState.Timeout = reAuthenticationTimeout;
                            _logService.LogInfo($"Remaining time of cps session {reAuthenticationTimeout}");
                        }

                        var publish = new PubSub.PubSubEventArgs<Models.Authentication>(_authenticationState, "Mpa auth data notify");
                        this.Publish(publish);


                        // The stored MPA deadline is dropped after publishing. Once it is gone,
                        // GetMpaSessionExpireTimestamp returns 0 and
                        // CalculateRemainingTimeMpaSession clamps the result to 0.
                        if (_secureStorageService.Exist("SytevikService/MPASessionExpireTimeStamp"))
                        {
                            _secureStorageService.Remove("SytevikService/MPASessionExpireTimeStamp");
                        }
                    }
                }
            }

            // On launching or connecting an app, MPA re-authentication is requested only for an
            // app whose configuration has network access and whose flow has expired, or when the
            // global MPA window is closed.
            if (e.State.Params.Type == "launch" || e.State.Params.Type == "connect")
            {
                string appId = e.State.Params.Id;
                // An unknown id matches no application and ends the command with no state change.
                var appSelected = _configurationState.applications.FirstOrDefault(a => a.id.Equals(appId));

                if (appSelected == null)
                {
                    return Task.CompletedTask;
                }
                if (appSelected.application_access != null)
                {
                    if (appSelected.application_access.network_access != null)
                    {
                        ApplicationFlowInfo applicationFlowInfo = null;
                        // Iterates over a copy of the flow dictionary and keeps scanning after a
                        // hit, so if several flows carry the same application id, the last one
                        // found wins.
                        foreach (var item in _flowDataState.applicationFlowInfo.ToList())
                        {
                            var info = item.Value;
                            if (info.ApplicationId == appId)
                            {
                                applicationFlowInfo = info;
                            }

                        }
                        if ((applicationFlowInfo != null && applicationFlowInfo.FlowState == FlowState.expired) || IsGlobalMpaSessionExpired())
                        {
                            _logService.LogInfo("UI command is launch app . Mpa global session is expired , show mpa reauth dialog");
                            // This runs before mpa_state is changed, so its MPA part applies only
                            // if the state was already REAUTHENTICATE. mpa_timeout is then forced
                            // to 0 either way.
                            CalculateRemaingTimeOfAllSessions(_authenticationState);
                            _authenticationState.mpa_state_info.mpa_state = MpaConstants.MSCAPP_MPA_REAUTHENTICATE;
                            _authenticationState.mpa_state_info.mpa_timeout = 0;
                            _authenticationState.mpa_state_info.app_id = appId;
                            var publish = new PubSub.PubSubEventArgs<Models.Authentication>(_authenticationState, "Extend session for all apps");
                            this.Publish(publish);
                        }
                    }
                }

            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// The two actions checked first end only a tunnel and leave authentication untouched. Any
        /// other logout clears the configuration, so app commands are ignored until a new
        /// configuration arrives, and resets both sessions to unauthenticated before publishing.
        /// </summary>
        protected override Task HandleUICommandLogoutEvent(PubSub.PubSubEventArgs<UICommandLogoutMessage> e)
        {
            if (e.Action.Equals("sign out default tunnel") || e.Action.Equals("sign out on always on mode"))
            {
                return Task.CompletedTask;
            }
            _logService.LogInfo("Handle UI Command Logout Event");
            string message = string.Empty;
            // The "Logout at session timeout" message is attached only when the CPS expiry had
            // already been published, which is REAUTHENTICATE with a Timeout of 0.
            if (_authenticationState.State.Equals(State.REAUTHENTICATE))
            {
                if (_authenticationState.Timeout.Equals(0))
                {
                    message = "Logout at session timeout";
                }
            }

            _configurationState = null;
            _authenticationState.State = State.UNAUTHENTICATED;
            _authenticationState.mpa_state_info.mpa_state = MpaConstants.MSCAPP_MPA_UNAUTHENTICATED;
            _authenticationState.mpa_state_info.mpa_enable = false;
            _authenticationState.Timeout = 0;
            _authenticationState.mpa_state_info.mpa_timeout = 0;
            _authenticationState.Token = "";
            _authenticationState.mpa_state_info.totalExpiredAppSessions = 0;
            _appExpired.Clear();
            PubSub.PubSubEventArgs<Models.Authentication> publish = new PubSub.PubSubEventArgs<Models.Authentication>(_authenticationState, message);
            this.Publish(publish);
            // Resets the baseline that UpdateReauthTimerIfHasChanged compares against, so the next
            // configuration or registration is compared with a freshly constructed value instead
            // of the previous session's.
            _reauthenticationTimeout = new ReauthenticationTimeout();
            // Both sources are cancelled and disposed but the fields keep them. A later cancel on
            // the same source raises ObjectDisposedException, which SafeCancelCancellationToken
            // catches.
            SafeCancelCancellationToken(_reauthTimerCancelTokenSource);
            SafeCancelCancellationToken(_reauthMpaTimerCancelTokenSource);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Stores each flow snapshot and then either reschedules the MPA timer from it or, when MPA
        /// is off, tears down the timer, the expired-app list and the stored MPA deadline.
        /// </summary>
        protected override Task HandleFlowDataEvent(PubSub.PubSubEventArgs<FlowData> e)
        {
            _logService.LogInfo("Start");
            _flowDataState = e.State;
            if (_authenticationState.mpa_state_info.mpa_enable)
            {
                _logService.LogInfo("Recalculate MPA sesison timer");
                HandleMPATimer(e.State);
            }
            else
            {
                _logService.LogInfo("MPA is not enabled , so cancel app sesison timer");
                SafeCancelCancellationToken(_reauthMpaTimerCancelTokenSource);
                _reauthMpaTimerCancelTokenSource = null;
                _appExpired.Clear();
                // A nonzero result means a readable deadline is stored. An absent entry or an
                // unparsable one both read as 0 and are not removed here.
                if (GetMpaSessionExpireTimestamp() != 0)
                {
                    _secureStorageService.Remove("SytevikService/MPASessionExpireTimeStamp");
                    _logService.LogInfo("Remove MPA_SESSION_EXPIRE_TIMESTAMP");
                }
            }
            return Task.CompletedTask;
        }
        #endregion


        #region pipe event handler part
        /// <summary>
        /// On a wake or an explicit timer-update action, both timers are rebuilt from the stored
        /// deadlines instead of relying on delays that are already running. All other tunnel
        /// actions are ignored.
        /// </summary>
        protected override Task HandleTunnelEvent(PubSub.PubSubEventArgs<Tunnel> e)
        {
            //wait agent response after client wakeup to tunnel app
            if (e.Action.Equals(TunnelActions.WAKE) || e.Action.Equals("ACTION_UPDATE_AUTH_TIMER"))
            {
                //Restart cps timer
                if (_reauthenticationTimeout.no_timeout == false)
                {
                    // Only a running CPS countdown is restarted: either authenticated, or in the
                    // warning window with a nonzero Timeout. REAUTHENTICATE with a Timeout of 0
                    // means expiry was already published, and that state is left alone.
                    if (_authenticationState.State == State.AUTHENTICATED
                        || (_authenticationState.State == State.REAUTHENTICATE && _authenticationState.Timeout != 0))
                    {
                        _logService.LogInfo("Recalculate cps timeout for cps timer");

                        int reauthTimerInterval = CalculateRemainingTimeCpsSession();

                        SafeCancelCancellationToken(_reauthTimerCancelTokenSource);
                        _reauthTimerCancelTokenSource = new CancellationTokenSource();

                        _logService.LogInfo($"Remaining time of cps session {reauthTimerInterval} ");

                        // Less than 10 seconds left counts as already expired. For example, a
                        // stored deadline of 1,000,000 with a current time of 999,995 gives 5, so
                        // expiry is published and the stored CPS entries are removed.
                        if (reauthTimerInterval < 10)
                        {
                            _authenticationState.State = State.REAUTHENTICATE;
                            // The CPS part is skipped because Timeout is forced to 0 right after.
                            // The MPA countdown is refreshed if MPA is waiting for
                            // re-authentication.
                            CalculateRemaingTimeOfAllSessions(_authenticationState, true, false);
                            _authenticationState.Timeout = 0;
                            var publish = new PubSub.PubSubEventArgs<Models.Authentication>(_authenticationState);
                            this.Publish(publish);
                            RemoveSecureStorageAuthentication();
                        }
                        else
                        {
                            _logService.LogInfo("Restart reauth cps timer");
                            // A session that was in its warning window goes back to AUTHENTICATED
                            // and nothing is published here. The new timer publishes the warning
                            // again when it reaches the window.
                            _authenticationState.State = State.AUTHENTICATED;
                            _authenticationState.Timeout = 0;
                            // The token is taken here rather than in the task, which could find the
                            // source already cancelled, disposed or replaced by another event.
                            CancellationToken cancellationToken = _reauthTimerCancelTokenSource.Token;
                            // Fire-and-forget: any exception is caught and logged inside
                            // ReauthCpsTimer.
                            Task.Run(() => ReauthCpsTimer(reauthTimerInterval, cancellationToken));
                        }
                    }
                }

                // The MPA check runs after the CPS block whether or not that block did anything,
                // including when the CPS session has no timeout.
                if (ShouldCheckMPATimer())
                {
                    _logService.LogInfo("Recalculate mpa timeout for mpa timer");
                    HandleMPATimer(_flowDataState);
                }
            }
            return Task.CompletedTask;
        }

        protected override async Task HandleTamperProofEvent(PubSub.PubSubEventArgs<TamperProof> e)
        {
            // "Start" runs Start(false) and "AuthenticationManager" runs Start(true). The flag
            // only chooses which action string the restore path publishes. Any other action is
            // ignored.
            _logService.LogInfo($"Auth Handle event {e.Action}");
            //start auth controller before services event
            if (e.Action.Equals("Start"))
            {
                await Start(false);
                return;
            }

            //start auth controller after result of auth return by tamper proof controller service
            if (e.Action.Equals("AuthenticationManager"))
            {
                await Start(true);
                return;
            }
        }

        /// <summary>
        /// RestartUI and InitPolicy return at once. SessionError forces immediate CPS expiry.
        /// ConfigUpdate refreshes both timeouts and the MPA mode. Any exception, such as a null
        /// somewhere in the e.State.ts chain, is caught and logged below.
        /// </summary>
        protected override async Task HandleConfigurationEvent(PubSub.PubSubEventArgs<Configuration> e)
        {
            try
            {
                //Init policy after start configuration ended
                if (e.Action.Equals("RestartUI") || e.Action.Equals("InitPolicy"))
                {
                    return;
                }


                _logService.LogInfo($"Handle Configuration Event Action {e.Action} Status {e.State?.Status}");

                if (e.Action.Equals(ConfigurationActions.SessionError))
                {
                    // A user who has already logged out is not pushed into the re-authenticate
                    // state by a late session error. The timer is still cancelled.
                    if (_authenticationState.State == State.UNAUTHENTICATED)
                    {
                        SafeCancelCancellationToken(_reauthTimerCancelTokenSource);
                        _logService.LogInfo("Authentication state is already unauthenticated , should not set it to reauthenticated");
                        return;
                    }

                    // A session error is published as an immediate expiry: Timeout is 0, the MPA
                    // countdown is refreshed if pending, and the CPS timer is cancelled after
                    // publishing.
                    _authenticationState.State = State.REAUTHENTICATE;
                    CalculateRemaingTimeOfAllSessions(_authenticationState, true, false);
                    _authenticationState.Timeout = 0;
                    var publish = new PubSub.PubSubEventArgs<Models.Authentication>(_authenticationState);
                    this.Publish(publish);
                    SafeCancelCancellationToken(_reauthTimerCancelTokenSource);

                }
                else if (e.Action.Equals(ConfigurationActions.ConfigUpdate))
                {
                    var reauthenticationTimeout = e.State.ts.connection_profile.reauthentication_timeout;
                    await UpdateReauthTimerIfHasChanged(reauthenticationTimeout);
                    // Cloned so that later changes to the event's configuration object do not
                    // alter the timeout used for the global MPA window.
                    _reauthenticationMpaTimeout = e.State.ts.connection_profile.mpa_session_timeout?.Clone();
                    // Runs before _configurationState is replaced, because UpdateMpaMode decides
                    // the transition by comparing the old profile mode with the new one.
                    UpdateMpaMode(e.State);

                    _configurationState = e.State;
                }

            }
            catch (Exception exception)
            {
                _logService.LogInfo("Exception " + exception.ToString() + "!");
            }


        }

        /// <summary>
        /// A registration response starts a new global MPA window by stamping the current time,
        /// rebuilds the CPS timer from the returned configuration, copies the user and tenant ids
        /// into the model and publishes it.
        /// </summary>
        protected override async Task HandleRegisterResponseEvent(PubSub.PubSubEventArgs<RegisterResponse> e)
        {
            _logService.LogInfo("Handle Register Response Event");
            _authenticationState.lastAuthetincationTime = GetCurrentTimeStamp();
            _logService.LogInfo($"Set last authentication time to {_authenticationState.lastAuthetincationTime}");
            // Clearing the baseline means the incoming timeout is compared against a freshly
            // constructed value instead of the previous session's.
            _reauthenticationTimeout = new ReauthenticationTimeout();
            var reauthenticationTimeout = e.State.config.ts.connection_profile.reauthentication_timeout;
            await UpdateReauthTimerIfHasChanged(reauthenticationTimeout);
            _reauthenticationMpaTimeout = e.State.config.ts.connection_profile.mpa_session_timeout?.Clone();

            _authenticationState.user_profile.user_id = e.State.user_id;
            _authenticationState.user_profile.tenant_id = e.State.tenant_id.ToString();
            PubSub.PubSubEventArgs<Models.Authentication> publish = new PubSub.PubSubEventArgs<Models.Authentication>(_authenticationState);
            Publish(publish);
        }

        #endregion

        /// <summary>
        /// At first run , do nothing
        /// At restart , restore the previous state and calculate remainingtime
        /// At recover , restore the previous state and calculate remainingtime . Notify continue previous session to ui
        /// </summary>
        /// <param name="recover"></param>
        /// <returns></returns>
        private async Task Start(bool recover = false)
        {
            // Restore happens only when both the configuration and the authentication clones
            // exist. Otherwise a new model is built, authenticated if a token was preset in
            // Service.Options and unauthenticated if not, and it is published at once.
            if (_configurationState != null && _authenticationState != null)
            {
                _logService.LogInfo("Restore previous authentication state");
                // If the configuration holds no reauthentication timeout, the CPS timer is not
                // restored.
                _reauthenticationTimeout = _configurationState?.ts?.connection_profile?.reauthentication_timeout?.Clone();
                if (_reauthenticationTimeout != null)
                {
                    // restore=true forces a full recalculation even when the timeout is unchanged.
                    // UpdateReauthTimerIfHasChanged does the publishing for this path.
                    await UpdateReauthTimerIfHasChanged(_reauthenticationTimeout, true, recover);
                }

                _reauthenticationMpaTimeout = _configurationState?.ts?.connection_profile?.mpa_session_timeout?.Clone();
            }
            else
            {
                if (!string.IsNullOrEmpty(Service.Options.Token))
                {
                    _logService.LogInfo("Get auth token from Service options");
                    _authenticationState = new Authentication();
                    _authenticationState.State = State.AUTHENTICATED;
                    _authenticationState.Token = Service.Options.Token;

                    PubSub.PubSubEventArgs<Models.Authentication> publish = new PubSub.PubSubEventArgs<Models.Authentication>(_authenticationState);
                    Publish(publish);
                }
                else
                {
                    _authenticationState = new Authentication();
                    _authenticationState.State = State.UNAUTHENTICATED;

                    PubSub.PubSubEventArgs<Models.Authentication> publish = new PubSub.PubSubEventArgs<Models.Authentication>(_authenticationState);
                    Publish(publish);
                }
            }
        }

        /// <summary>
        /// Schedules one MPA timer for the app whose session ends soonest, or, when none qualifies,
        /// stops the timer and clears the stored deadline. Expired flows are counted along the way
        /// to decide whether a pending re-authentication can be dropped.
        /// </summary>
        private void HandleMPATimer(FlowData flowData)
        {
            _logService.LogInfo("Check to start mpa app session timer");
            // Zero means no registration response has arrived since the last login, so there is no
            // valid window to time against.
            if (_authenticationState.lastAuthetincationTime == 0)
            {
                _logService.LogInfo("The client is registering should not start mpa timer");
                return;
            }

            // double.MaxValue acts as "nothing found". For example, two connected apps with 600 s
            // and 120 s left give reAuthAfter 120 and that app's flow.
            double reAuthAfter = double.MaxValue;
            ApplicationFlowInfo appFlowInfo = null;
            int numberExpiredApp = 0;
            foreach (var item in flowData.applicationFlowInfo.ToList())
            {
                // A connecting flow is considered only once its expiry has passed. Its remaining
                // time is then negative, so it always wins the minimum and the timer publishes
                // expiry almost at once.
                if (item.Value?.FlowState == FlowState.connected
                    || (item.Value?.FlowState == FlowState.connecting && item.Value.ApplicationSession.ExpireTime <= DateTime.UtcNow))
                {
                    // A default ExpireTime means no expiry was set, and DateTime.MaxValue means
                    // the session never expires. Neither is timed, and one hard-coded application
                    // id is never scheduled.
                    if (item.Value?.ApplicationSession.ExpireTime != default(DateTime))
                    {
                        if (item.Value?.ApplicationSession.ExpireTime != DateTime.MaxValue && !item.Value.ApplicationId.Equals("B3F34B03-75D6-4ABB-8677-B15FE38DBB75"))
                        {
                            var remainingMpasessionForthisApp = item.Value.ApplicationSession.ExpireTime.Subtract(DateTime.UtcNow).TotalSeconds;
                            if (remainingMpasessionForthisApp < reAuthAfter)
                            {
                                reAuthAfter = remainingMpasessionForthisApp;
                                appFlowInfo = item.Value;
                            }
                        }
                    }
                }
                // Expired flows are counted separately from the connected filter above, so they
                // never become timer candidates.
                if (item.Value?.FlowState == FlowState.expired)
                {
                    numberExpiredApp++;
                }
            }
            if (reAuthAfter != double.MaxValue && appFlowInfo != null)
            {
                _logService.LogInfo($"Mpa session will reauth after {reAuthAfter}, app name {appFlowInfo.ApplicationName}, app id {appFlowInfo.ApplicationId}");
                this.SafeCancelCancellationToken(_reauthMpaTimerCancelTokenSource);
                _reauthMpaTimerCancelTokenSource = new CancellationTokenSource();
                CancellationToken cancellationToken = _reauthMpaTimerCancelTokenSource.Token;
                // The cast truncates toward zero, for example 119.8 s becomes 119 s. The token is
                // taken from the new source before the task starts.
                Task.Run(() => ReauthMpaTimer((int)reAuthAfter, appFlowInfo, numberExpiredApp, cancellationToken));
            }
            else
            {
                _logService.LogInfo("There is no app connected so stop mpa timer");
                SafeCancelCancellationToken(_reauthMpaTimerCancelTokenSource);
                _reauthMpaTimerCancelTokenSource = null;

                if (GetMpaSessionExpireTimestamp() != 0)
                {
                    _secureStorageService.Remove("SytevikService/MPASessionExpireTimeStamp");
                    _logService.LogInfo("Remove MPA_SESSION_EXPIRE_TIMESTAMP");
                }
                // Only while the CPS session is still counting down can a pending MPA
                // re-authentication with no expired apps be dropped back to authenticated.
                if (_authenticationState.State == State.AUTHENTICATED
                        || (_authenticationState.State == State.REAUTHENTICATE && _authenticationState.Timeout != 0))
                {
                    //Switch from cps mode with network application to only iso application
                    //Session will not expire because there is no cps application running in background 
                    if (
                        _authenticationState.mpa_state_info.mpa_state == MpaConstants.MSCAPP_MPA_REAUTHENTICATE
                        && _authenticationState.mpa_state_info.mpa_enable
                        && numberExpiredApp == 0)
                    {
                        _logService.LogInfo("Acsess mode of an app was changed from network app to isolation app so change mpa auth state to authenticated");
                        _authenticationState.mpa_state_info.mpa_state = MpaConstants.MSCAPP_MPA_AUTHENTICATED;
                        _authenticationState.mpa_state_info.mpa_timeout = 0;
                        _authenticationState.mpa_state_info.totalExpiredAppSessions = 0;
                        _appExpired.Clear();
                        CalculateRemaingTimeOfAllSessions(_authenticationState, false);
                        var publish = new PubSub.PubSubEventArgs<Models.Authentication>(_authenticationState, "Extend session for single app");
                        this.Publish(publish);

                    }


                }
            }
        }

        /// <summary>
        /// Rebuilds the CPS timer when the incoming timeout or its no_timeout flag differs from the
        /// cached one, or always when restore is set. With no_timeout the session stays
        /// authenticated and no timer runs. Otherwise the deadline is registration time plus
        /// timeout, it is persisted, and the remaining seconds decide between immediate expiry and
        /// a new timer.
        /// </summary>
        private async Task UpdateReauthTimerIfHasChanged(ReauthenticationTimeout reauthenticationTimeout, bool restore = false, bool recover = false)
        {
            _logService.LogInfo("Check if cps re-auth Timer has changed");
            if ((!reauthenticationTimeout.timeout.Equals(_reauthenticationTimeout.timeout) || reauthenticationTimeout.no_timeout != _reauthenticationTimeout.no_timeout) || restore)
            {
                _logService.LogInfo("Update cps re-auth Timer");
                if (reauthenticationTimeout.no_timeout)
                {
                    _logService.LogInfo("CPS session no timeout, cancel cps reauth timer");
                    _authenticationState.State = State.AUTHENTICATED;
                    CalculateRemaingTimeOfAllSessions(_authenticationState, true, false);
                    _authenticationState.Timeout = 0;

                    // Only a plain restore publishes "Continue Previous Session". A recovery
                    // restore and every change-driven call publish "Extend current session". The
                    // same choice is made in the timed branch below.
                    if (restore && !recover)
                    {
                        PubSub.PubSubEventArgs<Models.Authentication> continueMpaSessionEvent =
                        new PubSub.PubSubEventArgs<Models.Authentication>(_authenticationState, "Continue Previous Session");
                        this.Publish(continueMpaSessionEvent);
                    }
                    else
                    {
                        PubSub.PubSubEventArgs<Models.Authentication> publish = new PubSub.PubSubEventArgs<Models.Authentication>(_authenticationState, "Extend current session");
                        Publish(publish);
                    }

                    if (_secureStorageService.Exist("SytevikService/SessionTimeout"))
                    {
                        _secureStorageService.Remove("SytevikService/SessionTimeout");
                    }
                    SafeCancelCancellationToken(_reauthTimerCancelTokenSource);
                    _reauthenticationTimeout = reauthenticationTimeout;
                }
                else
                {
                    // If the registration timestamp is absent, the read is retried once after one
                    // second. If it is still 0, the deadline equals the timeout alone, for example
                    // 3600. That lies far behind the current Unix seconds, so the remaining time
                    // is hugely negative and the expiry branch runs.
                    double registrationTimestamp = GetRegistrationTimestamp();
                    if (registrationTimestamp == 0)
                    {
                        _logService.LogInfo("Registration timestamp not found, delay 1000ms and retry");
                        await Task.Delay(1000);
                        registrationTimestamp = GetRegistrationTimestamp();
                    }
                    _logService.LogInfo($"Registration timestamp {registrationTimestamp} reauth timeout {reauthenticationTimeout.timeout}");
                    // Worked example: registration at 1,000,000 with a timeout of 3600 gives a
                    // deadline of 1,003,600. At a current time of 1,002,000, 1600 s remain and a
                    // timer is started.
                    double reauthenticationTimeOutTimestamep = registrationTimestamp + reauthenticationTimeout.timeout;
                    _secureStorageService.Set("SytevikService/Reauthentication_timeout", reauthenticationTimeOutTimestamep.ToString());
                    _logService.LogInfo(string.Format("CPS session timeout timestamp is updated to {0}", reauthenticationTimeOutTimestamep.ToString()));

                    double reauthTimerInterval = reauthenticationTimeOutTimestamep - GetCurrentTimeStamp();
                    _logService.LogInfo(string.Format("Registration timestamp is {0} , remaining time of cps session {1}", registrationTimestamp.ToString(), reauthTimerInterval.ToString()));


                    // The cache is updated before the unauthenticated checks, so even an early
                    // return records this timeout as applied and a repeat of the same value will
                    // not recalculate.
                    _reauthenticationTimeout = reauthenticationTimeout;

                    if (reauthTimerInterval < 10)
                    {
                        _logService.LogInfo($"Reauthentication timeout expired {reauthTimerInterval}");
                        // Neither branch moves a logged-out user into REAUTHENTICATE or
                        // AUTHENTICATED. The deadline written above stays in storage.
                        if (_authenticationState.State == State.UNAUTHENTICATED)
                        {
                            _logService.LogInfo("Authentication state is unauthenticated , do not set to authenticated state");
                            return;
                        }
                        _authenticationState.State = State.REAUTHENTICATE;
                        CalculateRemaingTimeOfAllSessions(_authenticationState, true, false);
                        _authenticationState.Timeout = 0;
                        var publish = new PubSub.PubSubEventArgs<Models.Authentication>(_authenticationState);
                        this.Publish(publish);
                        RemoveSecureStorageAuthentication();
                    }
                    else
                    {
                        if (_authenticationState.State == State.UNAUTHENTICATED)
                        {
                            _logService.LogInfo("Authentication state is unauthenticated , do not set to authenticated state");
                            return;
                        }
                        _logService.LogInfo("Update cps authentication state to authenticated");
                        // The old timer is cancelled and a new source is created before
                        // publishing. The token is read from the new source before Task.Run, so
                        // the task holds the source created by this call.
                        SafeCancelCancellationToken(_reauthTimerCancelTokenSource);
                        _reauthTimerCancelTokenSource = new CancellationTokenSource();

                        _authenticationState.State = State.AUTHENTICATED;
                        CalculateRemaingTimeOfAllSessions(_authenticationState, true, false);
                        _authenticationState.Timeout = 0;
                        if (restore && !recover)
                        {
                            PubSub.PubSubEventArgs<Models.Authentication> continueMpaSessionEvent =
                            new PubSub.PubSubEventArgs<Models.Authentication>(_authenticationState, "Continue Previous Session");
                            this.Publish(continueMpaSessionEvent);
                        }
                        else
                        {
                            PubSub.PubSubEventArgs<Models.Authentication> publish = new PubSub.PubSubEventArgs<Models.Authentication>(_authenticationState, "Extend current session");
                            Publish(publish);
                        }
                        CancellationToken cancellationToken = _reauthTimerCancelTokenSource.Token;
                        // Convert.ToInt32 rounds to the nearest integer, ties to even, where the
                        // MPA path truncates with a cast.
                        _ = Task.Run(() => ReauthCpsTimer(Convert.ToInt32(reauthTimerInterval), cancellationToken));
                    }
                }
            }
        }

        /// <summary>
        /// Two-phase countdown. If more than 300 s remain, it first sleeps until 300 s before the
        /// deadline. It then re-reads the stored deadline, publishes REAUTHENTICATE with the
        /// remaining seconds as a warning, sleeps again, and finally publishes expiry with Timeout
        /// 0. For example, an interval of 1600 gives a 1300 s sleep, a warning carrying about 300
        /// s, then expiry.
        /// </summary>
        private async Task ReauthCpsTimer(int interval, CancellationToken cancellationToken)
        {
            try
            {
                _logService.LogInfo("Re-auth cps timer start");
                // The token may already be cancelled between Task.Run scheduling this method and
                // the method starting, and in that case nothing is published.
                if (cancellationToken.IsCancellationRequested)
                {
                    _logService.LogInfo("Re-auth cps timer is cancelled");
                    return;
                }

                int waitingTime = PeriodExpireTime;
                //by default , the period of time want to notify expire is 300s . If the real expire time cps is below 300s , just notify it expire
                if (interval > PeriodExpireTime)
                {
                    _logService.LogInfo($"Wait for {interval - PeriodExpireTime}s before cps re-authentication");
                    await Task.Delay((interval - PeriodExpireTime) * 1000, cancellationToken);
                }
                else
                {
                    waitingTime = interval;
                }

                // The second wait comes from the deadline recomputed after the first sleep. An
                // interval of 300 or less skips the first sleep and goes straight to the warning,
                // and an overdue deadline yields 0 and goes straight to expiry.
                int remainingTimeCpsSession = CalculateRemainingTimeCpsSession();

                waitingTime = remainingTimeCpsSession;

                _logService.LogInfo($"Remaining time of cps session {remainingTimeCpsSession}");

                _logService.LogInfo($"Wait for {waitingTime}s before cps re-authentication");

                if (waitingTime > 0)
                {
                    _authenticationState.State = State.REAUTHENTICATE;
                    // With default flags, Timeout receives the remaining CPS seconds because the
                    // state is now REAUTHENTICATE. The MPA countdown is refreshed only if MPA is
                    // also waiting.
                    CalculateRemaingTimeOfAllSessions(_authenticationState);
                    var publish = new PubSub.PubSubEventArgs<Models.Authentication>(_authenticationState);
                    this.Publish(publish);
                    _logService.LogInfo($"Publish re-auth cps event success with remaining time for cps session is {waitingTime}");
                    // A cancellation during either delay throws TaskCanceledException, which is
                    // caught below, so a logout or a replacement timer stops this task before it
                    // publishes expiry.
                    await Task.Delay(waitingTime * 1000, cancellationToken);
                }

                _authenticationState.State = State.REAUTHENTICATE;
                CalculateRemaingTimeOfAllSessions(_authenticationState, true, false);
                _authenticationState.Timeout = 0;
                var expiredPublish = new PubSub.PubSubEventArgs<Models.Authentication>(_authenticationState);
                this.Publish(expiredPublish);
                // Expiry removes the stored deadline and registration timestamp, so no later
                // recalculation can revive this session without a new registration.
                RemoveSecureStorageAuthentication();
                // Cancels whichever source the field holds at this moment.
                SafeCancelCancellationToken(_reauthTimerCancelTokenSource);
                _logService.LogInfo("Publish un-auth cps event success");

            }
            catch (TaskCanceledException)
            {
                _logService.LogInfo("Re-auth cps timer was canceled");
            }
            catch (Exception ex)
            {
                _logService.LogError($"Exception {ex.ToString()}");
            }
        }

        /// <summary>
        /// Persists the MPA deadline as now plus interval, then sleeps until a lead time before it.
        /// The lead time is 20% of the app session's life, never less than 300 s. The method then
        /// publishes a warning naming the app and finally publishes expiry. An app's first expiry
        /// asks for all sessions to be extended, and a repeat expiry of the same app only notifies.
        /// </summary>
        private async Task ReauthMpaTimer(int interval, ApplicationFlowInfo appFlowInfo, int numberExpiredApp, CancellationToken cancellationToken)
        {
            try
            {
                _logService.LogInfo("Start");
                if (cancellationToken.IsCancellationRequested)
                {
                    _logService.LogInfo("Mpa session timer is cancelled");
                    return;
                }

                //Because we have a background serivce to check whether the app is expired , so we should remove the expiration notification of the app as soon as possible to unlock the app
                double currentTimeNow = GetCurrentTimeStamp();
                // For example, an interval of 120 at a current time of 1,000,000 stores 1,000,120.
                // Later phases and CalculateRemainingTimeMpaSession read this stored value back.
                double expireTimeStamp = DateTime.UtcNow.AddSeconds(interval).Subtract(DateTime.UnixEpoch).TotalSeconds;
                _secureStorageService.Set("SytevikService/MPASessionExpireTimeStamp", expireTimeStamp.ToString());
                _logService.LogInfo($"Set mpa session expire timestamp to {expireTimeStamp}, currentTimeNow {currentTimeNow}");
                //default period time is 20% of the sessions life span
                //we dont want to wait too long to notify auth server because app.service will stop tracking time after this stage
                double delayTimeSlectedApp = (appFlowInfo.ApplicationSession.ExpireTime - appFlowInfo.ApplicationSession.StartTime).TotalSeconds * 20 / 100;
                double waitingTime = interval;
                //if the remaining  time is large hand delay to close
                if (interval > delayTimeSlectedApp && interval > PeriodExpireTime)
                {

                    // A timer scheduled with plenty of time left means the nearest session was
                    // extended, so a pending re-authentication with no expired apps is dropped
                    // back to authenticated before sleeping.
                    if (_authenticationState.mpa_state_info.mpa_state == MpaConstants.MSCAPP_MPA_REAUTHENTICATE
                   && numberExpiredApp == 0)
                    {
                        _logService.LogInfo($"Reauth timeout of app name {appFlowInfo.ApplicationName}, app id {appFlowInfo.ApplicationId} is extended so change mpa auth state to authenticated");
                        _authenticationState.mpa_state_info.mpa_state = MpaConstants.MSCAPP_MPA_AUTHENTICATED;
                        _authenticationState.mpa_state_info.mpa_timeout = 0;
                        _authenticationState.mpa_state_info.totalExpiredAppSessions = 0;
                        _appExpired.Clear();
                        CalculateRemaingTimeOfAllSessions(_authenticationState, false);
                        var publish = new PubSub.PubSubEventArgs<Models.Authentication>(_authenticationState, "Extend session for single app");
                        this.Publish(publish);
                    }

                    if (delayTimeSlectedApp < PeriodExpireTime)
                    {
                        delayTimeSlectedApp = PeriodExpireTime;
                    }

                    _logService.LogInfo($"Wait for {interval - delayTimeSlectedApp}s before nearest mpa session reauth, app name {appFlowInfo.ApplicationName}, app id {appFlowInfo.ApplicationId}");

                    await Task.Delay(TimeSpan.FromMilliseconds(((interval - delayTimeSlectedApp) * 1000)), cancellationToken);
                }
                else
                {
                    waitingTime = interval;
                }
                // Cancellation after the first phase raises OperationCanceledException, which is
                // handled by the general Exception catch below rather than the
                // TaskCanceledException catch.
                cancellationToken.ThrowIfCancellationRequested();

                // The warning length is re-read from the stored deadline, so a deadline rewritten
                // by a newer timer is what counts here.
                waitingTime = CalculateRemainingTimeMpaSession();

                _logService.LogInfo($"Mpa session will expire after {waitingTime}s, app name {appFlowInfo.ApplicationName}, app id {appFlowInfo.ApplicationId}");
                //Waiting for expire time if needed
                if (waitingTime > 0)
                {
                    _authenticationState.mpa_state_info.app_id = appFlowInfo.ApplicationId;
                    _authenticationState.mpa_state_info.mpa_state = MpaConstants.MSCAPP_MPA_REAUTHENTICATE;
                    CalculateRemaingTimeOfAllSessions(_authenticationState);
                    var publish = new PubSub.PubSubEventArgs<Models.Authentication>(_authenticationState, "Mpa auth data notify");
                    this.Publish(publish);
                    _logService.LogInfo($"Publish mpa session is about to expire, app name {appFlowInfo.ApplicationName}, app id {appFlowInfo.ApplicationId}");
                    await Task.Delay((int)waitingTime * 1000, cancellationToken);

                }
                _authenticationState.mpa_state_info.app_id = appFlowInfo.ApplicationId;
                _authenticationState.mpa_state_info.mpa_state = MpaConstants.MSCAPP_MPA_REAUTHENTICATE;
                CalculateRemaingTimeOfAllSessions(_authenticationState, false);
                _authenticationState.mpa_state_info.mpa_timeout = 0;
                // The counter increases on every expiry, including repeats for the same app, while
                // _appExpired holds each app id only once.
                ++_authenticationState.mpa_state_info.totalExpiredAppSessions;
                string action = string.Empty;
                if (!_appExpired.Contains(appFlowInfo.ApplicationId))
                {
                    _appExpired.Add(appFlowInfo.ApplicationId);
                    action = "Extend session for all apps";
                }
                else
                {
                    action = "Mpa auth data notify";
                }
                var publishResponse = new PubSub.PubSubEventArgs<Models.Authentication>(_authenticationState, action);
                this.Publish(publishResponse);
                _logService.LogInfo($"Publish mpa session is expired, app name {appFlowInfo.ApplicationName}, app id {appFlowInfo.ApplicationId}, totalExpiredAppSessions {_authenticationState.mpa_state_info.totalExpiredAppSessions}");

            }
            catch (TaskCanceledException)
            {
                _logService.LogInfo($"Mpa session timer was canceled, app name {appFlowInfo.ApplicationName}, app id {appFlowInfo.ApplicationId}");
            }
            catch (Exception ex)
            {
                _logService.LogError($"Exception {ex.ToString()}");
            }
        }

        /// <summary>
        /// Decides MPA on or off from the profile mode transition. The first configuration with
        /// mode "mpa" enables it. Any change to "ts" disables it. "ts" to "mpa" enables it. "all"
        /// to "mpa" enables it only if MPA was unauthenticated and the global window is still open.
        /// Any other transition changes nothing, and at most one notification is published.
        /// </summary>
        private void UpdateMpaMode(Configuration newConfig)
        {
            bool shouldSendNotification = false;
            if (_configurationState == null && newConfig != null && newConfig.isValid() == true && newConfig.ts.connection_profile.profile_mode != null
                && newConfig.ts.connection_profile.profile_mode.Equals(ProfileModeType.mpa.ToString()))
            {
                _logService.LogInfo("Profile mode is set to mpa so change mpa auth state to authenticated, and enable mpa");
                _authenticationState.mpa_state_info.mpa_state = MpaConstants.MSCAPP_MPA_AUTHENTICATED;
                _authenticationState.mpa_state_info.mpa_enable = true;
                shouldSendNotification = true;
            }
            else if (_configurationState != null && _configurationState.isValid() == true && newConfig != null && newConfig.isValid() == true)
            {
                // Plain string comparison: a null previous mode counts as "not ts", so a change
                // from null to "ts" disables MPA.
                if (_configurationState.ts.connection_profile.profile_mode != ProfileModeType.ts.ToString()
                    && newConfig.ts.connection_profile.profile_mode == ProfileModeType.ts.ToString())
                {
                    _logService.LogInfo($"Profile mode changes from {_configurationState.ts.connection_profile.profile_mode} to {newConfig.ts.connection_profile.profile_mode} so change mpa auth state to unauthenticated");
                    _authenticationState.mpa_state_info.mpa_state = MpaConstants.MSCAPP_MPA_UNAUTHENTICATED;
                    _authenticationState.mpa_state_info.mpa_timeout = 0;
                    _authenticationState.mpa_state_info.totalExpiredAppSessions = 0;
                    _authenticationState.mpa_state_info.mpa_enable = false;
                    _appExpired.Clear();
                    shouldSendNotification = true;
                }
                else if (_configurationState.ts.connection_profile.profile_mode == ProfileModeType.ts.ToString()
                    && newConfig.ts.connection_profile.profile_mode == ProfileModeType.mpa.ToString())
                {
                    _logService.LogInfo($"Profile mode changes from {_configurationState.ts.connection_profile.profile_mode} to {newConfig.ts.connection_profile.profile_mode} , so change mpa auth state to authenticated");
                    _authenticationState.mpa_state_info.mpa_state = MpaConstants.MSCAPP_MPA_AUTHENTICATED;
                    _authenticationState.mpa_state_info.mpa_timeout = 0;
                    _authenticationState.mpa_state_info.totalExpiredAppSessions = 0;
                    _authenticationState.mpa_state_info.mpa_enable = true;
                    _appExpired.Clear();
                    shouldSendNotification = true;
                }
                else if (_configurationState.ts.connection_profile.profile_mode == ProfileModeType.all.ToString()
                    && newConfig.ts.connection_profile.profile_mode == ProfileModeType.mpa.ToString())
                {
                    _logService.LogInfo($"Profile mode changes from " + _configurationState.ts.connection_profile.profile_mode + " to " + newConfig.ts.connection_profile.profile_mode);
                    if (_authenticationState.mpa_state_info.mpa_state == MpaConstants.MSCAPP_MPA_UNAUTHENTICATED
                        && IsGlobalMpaSessionExpired() == false)
                    {
                        //check expire time with current time              
                        shouldSendNotification = true;
                        _logService.LogInfo("Enable MPA with mpa state is authenticated");
                        _authenticationState.mpa_state_info.mpa_enable = true;
                        _authenticationState.mpa_state_info.mpa_state = MpaConstants.MSCAPP_MPA_AUTHENTICATED;
                        CalculateRemaingTimeOfAllSessions(_authenticationState, false);
                        _authenticationState.mpa_state_info.mpa_timeout = 0;
                        _authenticationState.mpa_state_info.totalExpiredAppSessions = 0;
                        _appExpired.Clear();
                    }
                }
            }
            if (shouldSendNotification)
            {
                // The MPA flag is false, so only the CPS Timeout is refreshed, and only if the CPS
                // session is in REAUTHENTICATE.
                CalculateRemaingTimeOfAllSessions(_authenticationState, false);
                var publish = new PubSub.PubSubEventArgs<Models.Authentication>(_authenticationState, "Mpa auth data notify");
                Publish(publish);
            }
        }


        /// <summary>
        /// Null is tolerated through the null-conditional calls. Calling this again on a source it
        /// already disposed makes Cancel throw ObjectDisposedException, which is logged instead of
        /// propagated.
        /// </summary>
        private void SafeCancelCancellationToken(CancellationTokenSource cancellationTokenSource)
        {
            try
            {
                cancellationTokenSource?.Cancel();
                cancellationTokenSource?.Dispose();
            }
            catch (ObjectDisposedException)
            {
                Services.Logging.LogService.GetInstance.LogInfo("This cancellation token source has been disposed");
            }
        }

        /// <summary>
        /// Seconds since the Unix epoch in UTC, with a fractional part. Every deadline in secure
        /// storage uses this scale.
        /// </summary>
        private static double GetCurrentTimeStamp()
        {
            return (DateTime.UtcNow.Subtract(DateTime.UnixEpoch)).TotalSeconds;
        }

        /// <summary>
        /// Returns the stored registration time, or 0 when it is absent or unparsable.
        /// UpdateReauthTimerIfHasChanged treats 0 as "not written yet" and retries once.
        /// </summary>
        private double GetRegistrationTimestamp()
        {
            try
            {

                if (_secureStorageService.Exist("SytevikService/RegistrationTimestamp"))
                {
                    _logService.LogError("Registration timestamp is exist in secure storage");
                    return Convert.ToDouble(_secureStorageService.Get("SytevikService/RegistrationTimestamp"));
                }
                return 0; //mean not found need retry
            }
            catch (Exception ex)
            {
                _logService.LogError($"Get registration timestamp fail. Exception: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Same 0 sentinel for an absent or unreadable MPA deadline. Callers use a nonzero result
        /// to decide whether there is anything to remove.
        /// </summary>
        private double GetMpaSessionExpireTimestamp()
        {
            try
            {

                if (_secureStorageService.Exist("SytevikService/MPASessionExpireTimeStamp"))
                {
                    var mpaSessionExpireTimeStamp = _secureStorageService.Get("SytevikService/MPASessionExpireTimeStamp");
                    _logService.LogInfo($"Mpa session expire timestamp {mpaSessionExpireTimeStamp} is exist in secure storage ");
                    return Convert.ToDouble(mpaSessionExpireTimeStamp);
                }
                return 0; //mean not found need retry
            }
            catch (Exception ex)
            {
                _logService.LogError($"Get mpa session expire timestamp fail. Exception: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Reads the CPS deadline that UpdateReauthTimerIfHasChanged writes. A result of 0 makes
        /// CalculateRemainingTimeCpsSession clamp to 0, which means expired.
        /// </summary>
        private double GetReauthenticationTimeout()
        {
            try
            {
                if (_secureStorageService.Exist("SytevikService/Reauthentication_timeout"))
                {
                    _logService.LogError("Reauthentication timeout is exist in secure storage");
                    return Convert.ToDouble(_secureStorageService.Get("SytevikService/Reauthentication_timeout"));
                }
                return 0; //mean not found need retry
            }
            catch (Exception ex)
            {
                _logService.LogError($"Get reauthentication timeout fail. Exception: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Clears both CPS entries. Until a new registration timestamp is stored, a later
        /// UpdateReauthTimerIfHasChanged takes the retry-then-expire path.
        /// </summary>
        private void RemoveSecureStorageAuthentication()
        {
            if (_secureStorageService.Exist("SytevikService/Reauthentication_timeout"))
            {
                _secureStorageService.Remove("SytevikService/Reauthentication_timeout");
            }
            if (_secureStorageService.Exist("SytevikService/RegistrationTimestamp"))
            {
                _secureStorageService.Remove("SytevikService/RegistrationTimestamp");
            }

        }

        /// <summary>
        /// The session time of a connection profile is also set by admin
        /// </summary>
        /// <returns></returns>
        private bool IsGlobalMpaSessionExpired()
        {
            //If the user logout , the cps and mpa session are also terminated
            //So we need to logic with this case
            if ((_authenticationState.State == State.AUTHENTICATED
                    || (_authenticationState.State == State.REAUTHENTICATE && _authenticationState.Timeout > 0)))
            {
                double currentTimeStamp = GetCurrentTimeStamp();

                // The window is the last authentication time plus the MPA timeout. Example:
                // 1,000,000 plus 7200 gives 1,007,200, so at 1,005,000 the difference is 2200 and
                // the window is open. Exactly 0 counts as expired.
                double mpaSessionExpireTimStamp = _authenticationState.lastAuthetincationTime + _reauthenticationMpaTimeout.timeout;

                double difference = mpaSessionExpireTimStamp - currentTimeStamp;

                _logService.LogInfo($"current time stamp {currentTimeStamp}, global mpa expire time stamp {mpaSessionExpireTimStamp}, duration {difference}");

                if (difference > 0)
                {
                    _logService.LogInfo("mpa session is not expired");
                    return false;
                }

                _logService.LogInfo("mpa session is expired");
                return true;
            }

            _logService.LogInfo("cps session is not valid ,mpa session is not valid");
            // A CPS session that is not counting down (unauthenticated, or expiry already
            // published) always reports the MPA window as closed.
            return true;
        }

        /// <summary>
        /// True only when MPA is enabled and either authenticated or in its warning window with
        /// seconds still left. This matches the CPS condition used in HandleTunnelEvent.
        /// </summary>
        private bool ShouldCheckMPATimer()
        {
            if (_authenticationState.mpa_state_info.mpa_enable)
            {
                if (_authenticationState.mpa_state_info.mpa_state == MpaConstants.MSCAPP_MPA_AUTHENTICATED
                    || (_authenticationState.mpa_state_info.mpa_state == MpaConstants.MSCAPP_MPA_REAUTHENTICATE && _authenticationState.mpa_state_info.mpa_timeout > 0))
                {
                    _logService.LogInfo($"mpa enable {_authenticationState.mpa_state_info.mpa_enable}, mpa state {_authenticationState.mpa_state_info.mpa_state}," +
                        $" mpa timeout {_authenticationState.mpa_state_info.mpa_timeout} , should start mpa timer");
                    return true;
                }
            }
            _logService.LogInfo($"mpa enable {_authenticationState.mpa_state_info.mpa_enable}, mpa state {_authenticationState.mpa_state_info.mpa_state}," +
                       $" mpa timeout {_authenticationState.mpa_state_info.mpa_timeout} , should not start mpa timer");
            return false;
        }

        private int CalculateRemainingTimeMpaSession()
        {
            double mpaSessionExpireTimeStamp = GetMpaSessionExpireTimestamp();
            double currentTimeStamp = GetCurrentTimeStamp();
            // Convert.ToInt32 rounds: a deadline of 1,000,120 at 1,000,000.4 gives 119.6, which
            // becomes 120. A missing deadline reads as 0, giving a large negative number that is
            // clamped to 0.
            int remainingTimeMpaSession = Convert.ToInt32(mpaSessionExpireTimeStamp - currentTimeStamp);
            _logService.LogInfo($"Calculate remaining time of mpa session with currentTimeout {mpaSessionExpireTimeStamp} , currentTimeNow {currentTimeStamp} is updated to {remainingTimeMpaSession.ToString()}");
            if (remainingTimeMpaSession >= 0)
            {
                return remainingTimeMpaSession;
            }
            return 0;
        }

        private int CalculateRemainingTimeCpsSession()
        {
            ReauthenticationTimeout authenticationTimeout = _reauthenticationTimeout;
            // A session with no timeout also returns 0, the same value as an expired one, so
            // callers that must tell the two apart check no_timeout first.
            if (authenticationTimeout.no_timeout)
            {
                _logService.LogInfo("cps session no timeout ");
                return 0;
            }
            _logService.LogInfo($"cps session timeout {authenticationTimeout.timeout}");

            double reauthenticationTimeoutTimeStamp = GetReauthenticationTimeout();
            double currentTimeStamp = GetCurrentTimeStamp();
            // Example: a stored deadline of 1,003,600 at a current time of 1,002,000 gives 1600. A
            // passed or missing deadline is clamped to 0.
            int reauthTimerInterval = Convert.ToInt32(reauthenticationTimeoutTimeStamp - currentTimeStamp);
            _logService.LogInfo($"Calculate remaining time of cps session is updated to {reauthTimerInterval.ToString()}");
            if (reauthTimerInterval >= 0)
            {
                return reauthTimerInterval;
            }
            return 0;
        }

        /// <summary>
        /// Refreshes Timeout only when the CPS state is REAUTHENTICATE and its flag is set, and
        /// refreshes mpa_timeout only when the MPA state is REAUTHENTICATE and its flag is set. The
        /// MPA test reads the field while the writes go to the argument, and every caller passes
        /// that same field.
        /// </summary>
        private void CalculateRemaingTimeOfAllSessions(Authentication authentication, bool shoulCalculateMpaRemainingTime = true, bool shoulCalculateCpsRemainingTime = true)
        {
            if (authentication.State == State.REAUTHENTICATE && shoulCalculateCpsRemainingTime)
            {
                int remainingTimeCpsSession = CalculateRemainingTimeCpsSession();
                _logService.LogInfo($"Remaining time of cps session {remainingTimeCpsSession}");
                authentication.Timeout = remainingTimeCpsSession;
            }
            if (_authenticationState.mpa_state_info.mpa_state == MpaConstants.MSCAPP_MPA_REAUTHENTICATE
                && shoulCalculateMpaRemainingTime)
            {
                int remainingTimeMpaSession = CalculateRemainingTimeMpaSession();
                authentication.mpa_state_info.mpa_timeout = remainingTimeMpaSession;
                _logService.LogInfo($"Remaining time of mpa session {remainingTimeMpaSession}");
            }
        }
    }
}
