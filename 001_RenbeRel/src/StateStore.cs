/*
 * A singleton that keeps the latest copy of each model type published through pub/sub events. It
 * saves redacted copies of those models through IStateStoreService and keeps secrets in
 * ISecureStorageService, stored under the login user's SID. Construction loads the policy file and
 * then either waits for a logon, or opens the store and either initializes it or rebuilds the
 * properties from it through Retrieving. Updating is the write path: it sets the in-memory
 * property, splits secrets off into secure storage, and stores a copy with "#" in their place.
 * Retrieving is the read path: it puts those secrets back, or clears everything when a fresh
 * sign-in is needed.
 */
using RenbeRel.Models ;
using RenbeRel.Services ;
using RenbeRel.Services.IPC ;
using RenbeRel.Services.Logging ;
using RenbeRel.Services.RegistryUtils ;
using RenbeRel.Services.StateStore;
using System ;
using System.Collections.Generic;
using System.IO ;
using System.Linq ;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;

namespace RenbeRel 
{
    /// <summary>
    /// Only one instance exists, built lazily by GetInstance. Every property has a private setter,
    /// so the data changes only through the constructor, Updating, Retrieving and LoadPolicyFile.
    /// </summary>
    public sealed class StateStore
    {
        #region Private Clildren
        private static readonly ILogService _logService = LogService.GetInstance ;
        private static readonly IRegistryService _registryService = new RegistryService();
        #endregion

        #region Private variables
        /// <summary>
        /// Stays null until a login user SID is known. It is created either in the constructor or
        /// in Service_WindowsLogon. Updating, Retrieving and the key helpers call it without a null
        /// check, so they need it to be set.
        /// </summary>
        private ISecureStorageService _secureStorageService;
        /// <summary>
        /// Created together with _secureStorageService from STATE_STORE_PATH. Updating writes every
        /// kept model through it, and Retrieving reads them back.
        /// </summary>
        private IStateStoreService _stateStoreService ;
        private const int CHECKPOINT_RANGE = 100 ;
        private const int MAX_EVENTS_QUANTITY = 1000 ;
        /// <summary>
        /// Static and mutable despite the constant-style name. SetStateStorePath overwrites it, and
        /// only a store service created after that call sees the new value.
        /// </summary>
        private static string STATE_STORE_PATH = null ;
        #endregion

        #region Properties

        public Configuration ConfigurationData { get ; private set ; }
        public Tunnel TunnelData { get; private set; }
        public Authentication AuthenticationData { get ; private set; }
        public RegisterResponse RegisterResponseData { get ; private set; } 
        public UICommandTunnelMessage UICommandTunnelMessageData { get; private set ; }
        public ProbeState ProbeStateData { get; private set ; }
        public DeviceStatus DeviceStatusData { get; private set; }
        public Configuration PolicyData { get; private set; }
        public Posture PostureData { get ; private set; }
        public EventLogs EventLogsData { get; private set; }
        public FlowData FlowStateData { get; private set; }
        #endregion
        #region Singeton initialization
        private static readonly object _instanceLock = new() ;
        private static StateStore _instance = null ;                                                                                                                                                              
        public static StateStore GetInstance
        {
            get 
            {
                // The outer check skips the lock once the instance exists. The ??= inside the lock
                // makes sure that two threads which both passed the outer check still build only
                // one StateStore.
                if ( _instance == null) 
                {
                    lock (_instanceLock) 
                    {
                        _instance ??= new StateStore() ;
                    }
                }
                return _instance ;
            }
        }

        /// <summary>
        /// Returns the milliseconds since the system started. Retrieving uses it to decide whether
        /// saved FlowData is restored.
        /// </summary>
        [DllImport("kernel32")]
        private static extern ulong GetTickCount64();
        #endregion

        private StateStore() 
        {
            try 
            {
                // The policy file rests on no user, so it is loaded before the user check.
                LoadPolicyFile();
                // Without a logged-in user SID there is no per-user storage yet. The secure storage
                // and the store service are then created at logon.
                if (string.IsNullOrEmpty(TamperProofingManager.GetLoginUserSid())) 
                {
                    _logService.LogError("Login user SID not found, wait for login to create StateStoreService") ;
                    Service.WindowsLogon += Service_WindowsLogon ;
                }
                else
                { 
                     // The SID is read again here, so the value passed on can differ from the one
                     // tested above if the logged-in user changes in between.
                     _secureStorageService= new SecureStorageService(TamperProofingManager.GetLoginUserSid());
                     // Initialize StateStore Service
                     SetStateStorePath(ControllerBase<TamperProofingManager>.GetInstance.GetProgramDataForLoginUser()) ;
                     // The store is opened with a checkpoint range of 100 and at most 1000 events,
                     // under the login user's folder.
                     _stateStoreService = new StateStoreService(STATE_STORE_PATH, CHECKPOINT_RANGE, MAX_EVENTS_QUANTITY);

                     // Verify if a state store already exist on the file system
                     if (_stateStoreService.GetLatestIndex() == -1) 
                     {
                         _stateStoreService.Init(null); // if StateStore does not exist initialize it
                     }
                     else
                     {
                         Retrieving(); // If StateStore exist then retrieve last known state
                     }
                }
            }
            catch (StateStoreServiceException ex)
            {
                // Retrieving turns any load failure into StateStoreServiceException, so an
                // unreadable store ends up here and is re-initialized with Init(null) instead of
                // being read back.
                _logService.LogError($"Initialization state store failed. {ex.ToString()}. Try again") ;
                _stateStoreService.Init(null);
            }
            catch (Exception ex)
            {
                // Any other failure is only logged. The instance is still returned, holding
                // whatever properties were set before the error.
                _logService.LogError($"Initialization state store failed {ex.ToString()}") ;
            }
        }

        /// <summary>
        /// Handles only the first logon after a start with no user: it unsubscribes itself first,
        /// so later logons do not recreate the services. It only creates the two services; the
        /// store is neither initialized nor read here.
        /// </summary>
        private void Service_WindowsLogon(object sender, EventArgs e)
        {
            Service.WindowsLogon -= Service_WindowsLogon ;
            _secureStorageService = new SecureStorageService(TamperProofingManager.GetLoginUserSid());
            // Initialize StateStore Service
            SetStateStorePath(ControllerBase<TamperProofingManager>.GetInstance.GetProgramDataForLoginUser()) ;
            _stateStoreService = new StateStoreService(STATE_STORE_PATH, CHECKPOINT_RANGE, MAX_EVENTS_QUANTITY);
        }

        /// <summary>
        /// Public and static, so callers can redirect the store. The log line joins the text and
        /// the path with no separator.
        /// </summary>
        public static void SetStateStorePath(string path) 
        {
            _logService.LogInfo("StateStore Path" + path) ;
            STATE_STORE_PATH = path ;
        }

        /// <summary>
        /// Dispatches on the TypeName string, casts the args to the matching
        /// PubSubEventArgs&lt;T&gt; and updates that property. Most cases then store the model as
        /// the current state. If a TypeName does not match the real generic argument, the cast
        /// throws; that exception, and any other, is caught below and only logged, so nothing
        /// leaves this method.
        /// </summary>
        public void Updating(BasePubSubEventArgs e) 
        {
            try
            {
                switch (e.TypeName)
                {
                    case "Configuration":
                        var configuartionMessage = (PubSubEventArgs<Configuration>)e ;
                        
                        // The live property keeps the real passwords. Only the clone is redacted,
                        // because RedactConfiguration overwrites the object it is given.
                        if (configuartionMessage.Action.Equals("ConfigUpdate"))
                        {
                            ConfigurationData = configuartionMessage.State;
                            var clonedConfiguration = configuartionMessage.State.Clone() ;
                            clonedConfiguration = RedactConfiguration(clonedConfiguration);
                            _stateStoreService.UpdateModelForCurrentState( clonedConfiguration);

                            // The == true and == false tests treat a null anywhere in the chain as
                            // neither case. For example, a config with no reauthentication_timeout
                            // leaves any saved SessionTimeout unchanged.
                            if (ConfigurationData?.ts?.connection_profile?.reauthentication_timeout?.no_timeout == true) 
                            {
                                if (_secureStorageService.Exist("SytevikService/SessionTimeout")) {
                                    _secureStorageService.Remove("SytevikService/SessionTimeout") ;
                                }
                            } 
                            else if (ConfigurationData?.ts?.connection_profile?.reauthentication_timeout?.no_timeout == false)
                            {
                                _logService.LogInfo($"Save session timeout {ConfigurationData.session_expiry}") ;
                                // The expiry is saved as seconds since the Unix epoch. For
                                // example, 1970-01-01 00:01:30 is saved as "90", which is the form
                                // IsBeforeSessionExpiry parses.
                                _secureStorageService.Set("SytevikService/SessionTimeout", ConvertToUnixTimestamp(ConfigurationData.session_expiry).ToString()) ;
                            }
                        } 
                        else if (configuartionMessage.Action.Equals("SessionError"))
                        {
                            // A session error wipes the saved token, key pair and user id, but
                            // ConfigurationData in memory stays as it was.
                            RemoveSaveKeyInRegistry() ;
                        }
                        break ;
                    
                    case "Tunnel":
                        var tunnelMessage = (PubSubEventArgs<Tunnel>)e ;
                        // TunnelData is assigned before the action checks. STATS and RestartUI
                        // events therefore change memory but write no checkpoint.
                        TunnelData = tunnelMessage.State ;
                        if (tunnelMessage.Action.Equals("STATS")) return ; // Skip State events
                        if (tunnelMessage.Action.Equals("RestartUI"))
                        {
                            _logService.LogInfo("Retrieving: Skip update tunnel event with action restart UI") ;
                            return ; // Skip State events, uievent with restart action
                        }
                        _stateStoreService.UpdateModelForCurrentState(tunnelMessage.State);
                        break ;

                    case "Authentication":
                        var authenticationMessage = (PubSubEventArgs<Authentication>)e ;
                        AuthenticationData = authenticationMessage.State;
                        if (authenticationMessage.Action.Equals("RestartUI")) 
                        {
                            _logService.LogInfo("Retrieving: Skip update authentication event with action restart UI") ;
                            return ; // Skip State events, uievent with restart action  
                        }
                        _stateStoreService.UpdateModelForCurrentState(authenticationMessage.State);
                        break;

                    // The secrets are saved from the unredacted live object first. The stored
                    // clone then has its config passwords and session_token replaced with "#". On
                    // reload, Retrieving takes the token from secure storage into
                    // AuthenticationData.Token.
                    case "RegisterResponse":
                        var registerResponseMessage = (PubSubEventArgs<RegisterResponse>)e ;
                        RegisterResponseData = registerResponseMessage.State;
                        SaveUtilToRegistry(RegisterResponseData);
                        var clonedRegisterResponse = registerResponseMessage.State.Clone() ;
                        clonedRegisterResponse.config = RedactConfiguration(clonedRegisterResponse.config);
                        clonedRegisterResponse.session_token = "#" ;
                        _stateStoreService.UpdateModelForCurrentState(clonedRegisterResponse);
                        break ;
                    case "UICommandTunnelMessage":
                        var uiCommandTunnelMessage = (PubSubEventArgs<UICommandTunnelMessage>)e ;
                        // The reply bookkeeping is not a user command, so it does not replace the
                        // saved one that recovery reads.
                        if (uiCommandTunnelMessage.State.Params.Type == "response_sent") return ;
                        // Only here is the property assigned; for the response_sent case above,
                        // both memory and store keep the earlier command.
                        UICommandTunnelMessageData = uiCommandTunnelMessage.State ;
                        _stateStoreService.UpdateModelForCurrentState(uiCommandTunnelMessage.State);
                        break ;
                    case "ProbeState":
                        var probeMessage = (PubSubEventArgs<ProbeState>)e ;
                        ProbeStateData = probeMessage.State;
                        if (probeMessage.Action.Equals("RestartUI")) 
                        {
                            _logService.LogInfo("Retrieving: Skip update probe event with action restart UI") ;
                            return ; // Skip State events, uievent with restart action
                        }
                        _stateStoreService.UpdateModelForCurrentState(probeMessage.State);
                        break ;
                    case "DeviceStatus":
                        var deviceStatus  = (PubSubEventArgs<DeviceStatus>)e ;
                        DeviceStatusData = deviceStatus.State;
                        _stateStoreService.UpdateModelForCurrentState(deviceStatus.State);
                        break ;
                    case "UICommandLogoutMessage":
                        var uiLogoutMessage = (PubSubEventArgs<UICommandLogoutMessage>)e;
                        // Sign-out in always-on mode keeps everything. Other logouts clear secure
                        // storage and drop RegisterResponseData from memory, but they write no
                        // checkpoint.
                        if(uiLogoutMessage.Action.Equals("sign out on always on mode")) return;
                        // Clear auth state
                        RemoveSaveKeyInRegistry();
                        RegisterResponseData = null ;
                        break;

                    case "Posture":
                        var postureMessage = (PubSubEventArgs<Posture>)e ;
                        PostureData = postureMessage.State ;
                        _stateStoreService.UpdateModelForCurrentState(postureMessage.State);
                        break ;

                    case "EventLogs":
                        var eventLogsMessage = (PubSubEventArgs<EventLogs>)e;
                        EventLogsData = eventLogsMessage.State ;
                        // The model's own lock is held while it is written, so code that locks on
                        // the same object cannot change it during the write.
                        lock(EventLogsData.GlobalLock){
                            _stateStoreService.UpdateModelForCurrentState(eventLogsMessage.State);
                        }
                        break;

                    case "FlowData":
                        var flowDataMessage = (PubSubEventArgs<FlowData>)e;
                        FlowStateData = flowDataMessage.State ;
                        lock(FlowStateData.globalLock){
                            _stateStoreService.UpdateModelForCurrentState(flowDataMessage.State);
                        }
                        break;
                    
                    // Login messages carry no state to keep. They are accepted only so they do not
                    // fall into the unknown-type branch.
                    case "UICommandLoginMessage":
                        break ;

                    default:
                        _logService.LogInfo($"Retrieving: Unknown model type {e.GetType().Name}") ;
                        return ;
                }
            }
            catch (Exception ex) 
            {
                _logService.LogError($"Update or create check point fail. Exception {ex.ToString()}") ;
            }
        }

        /// <summary>
        /// Loads the current state, or the replay state when replay is true, and maps each model to
        /// its property by runtime type name. Any failure is logged and rethrown as
        /// StateStoreServiceException, which the constructor catches in order to re-initialize the
        /// store.
        /// </summary>
        private void Retrieving(bool replay = false)
        {
            try
            {
                // This flag is checked only after the whole list has been read. Models loaded
                // after Authentication are therefore still assigned, and then cleared with the
                // rest.
                var ForceSignOut = false;
                foreach (var model in _stateStoreService.LoadState( replay ? StateType.Replay : StateType.Current))
                {
                    switch (model.GetType().Name) 
                    {
                        case "Authentication":
                            AuthenticationData = (Authentication)model ;
                            _logService.LogInfo($"Retrieving: Authentication state {AuthenticationData.State}");

                            // UNAUTHENTICATED, or REAUTHENTICATE with a Timeout of 0, forces
                            // sign-out. The break leaves only the switch, and the loop goes on to
                            // the next model.
                            if (AuthenticationData.State.Equals("UNAUTHENTICATED") || (AuthenticationData.State.Equals("REAUTHENTICATE") && AuthenticationData.Timeout == 0 ))
                            {
                                ForceSignOut = true ;
                                break ;
                            }

                            if (_secureStorageService.Exist("SytevikService/UserId")) {
                                AuthenticationData.user_profile.user_id = _secureStorageService.Get("SytevikService/UserId") ;
                            }

                            // A token from Service.Options takes priority. Otherwise the token
                            // saved at registration is used, as long as its timeout has not
                            // passed. An empty or null result forces sign-out.
                            var sessionToken = Service.Options.Token ?? CheckIfSessionTokenIsExpire();
                            if (string.IsNullOrEmpty(sessionToken))
                            {
                                ForceSignOut = true ;
                                break ;
                            }
                            AuthenticationData.Token = sessionToken ;
                            break ;

                        case "Configuration":
                            ConfigurationData = (Configuration)model;
                            // Stored configurations hold "#" for these passwords (see
                            // RedactConfiguration). The real values are put back from secure
                            // storage whenever one is found there; otherwise the stored value
                            // stays.
                            var signoutPwd = _secureStorageService.RetrieveValueFromMultiFragements("SytevikService/Signout_password") ;
                            if (!string.IsNullOrEmpty(signoutPwd)) {
                                ConfigurationData.ts.connection_profile.signout_settings.signout_password = signoutPwd ;
                            }
                            var disablePwd = _secureStorageService.RetrieveValueFromMultiFragements("SytevikService/Disable_password") ;
                            if (!string.IsNullOrEmpty(disablePwd)) {
                                ConfigurationData.ts.connection_profile.disable_settings.disable_password = disablePwd ;
                            }
                            var pausePwd = _secureStorageService.RetrieveValueFromMultiFragements("SytevikService/Pause_password") ;
                            if (!string.IsNullOrEmpty(pausePwd)) {
                                ConfigurationData.ts.connection_profile.pause_settings.pause_password = pausePwd ;
                            }   
                            break ;

                        case "Tunnel":
                            TunnelData = (Tunnel)model;
                            break;

                        case "RegisterResponse":
                            RegisterResponseData = (RegisterResponse)model;    
                            break ;
                        
                        case "UICommandTunnelMessage" :
                             UICommandTunnelMessageData = (UICommandTunnelMessage)model ;
                            break ;
                        
                        case "ProbeState":
                            ProbeStateData = (ProbeState)model ;
                            break ;
                        
                        case "DeviceStatus" :
                             DeviceStatusData = (DeviceStatus)model ;
                            break ;

                        case "Posture" :
                             PostureData = (Posture)model ;
                            break ;

                        case "EventLogs":
                             EventLogsData = (EventLogs)model;
                            break;

                        case "FlowData":
                            // Saved flow data is restored only after the system has run for 60
                            // seconds or more. For example, a tick count of 45000 ms gives 45 s,
                            // so the saved FlowData is skipped and FlowStateData keeps its earlier
                            // value.
                            var ts = TimeSpan.FromMilliseconds(GetTickCount64());
                            _logService.LogInfo($"The system has been initializing for {ts.TotalSeconds}");
                            if(ts.TotalSeconds >= 60){
                                FlowStateData = (FlowData)model;
                            }
                            break;

                        default:
                            _logService.LogInfo($"Retrieving: Unknown model type {model.GetType().Name}") ;
                            break ;
                    }
                }

                // On forced sign-out, a valid configuration is kept as PolicyData, replacing any
                // policy loaded from file. All models are then cleared, and every saved key is
                // removed.
                if (ForceSignOut) 
                {
                    if (ConfigurationData != null
                        && ConfigurationData.isValid())
                    {
                        PolicyData = ConfigurationData.Clone() ;
                    }
                    ConfigurationData = null ;
                    TunnelData = null ;
                    RegisterResponseData = null ;
                    UICommandTunnelMessageData = null ;
                    AuthenticationData = null ;
                    ProbeStateData = null ;
                    DeviceStatusData = null ; 
                    PostureData = null ;
                    EventLogsData = null;
                    FlowStateData = null;
                    RemoveSaveKeyInRegistry() ;
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept in the new exception; the full exception is not logged
                // here.
                _logService.LogInfo($"Retrieving current state fail. Exception {ex.Message}") ;
                throw new StateStoreServiceException(ex.Message) ;
            }
        }

        /// <summary>
        /// Called from Updating before the registration response is redacted. It saves the
        /// fragmented session token, the session timeout, both key pair halves and the user id,
        /// which Retrieving and GetKeyPairFromStorage read back later.
        /// </summary>
        private void SaveUtilToRegistry(RegisterResponse registerResponse)
        {
            _secureStorageService.StoreValueInMultiFragements("SytevikService/SessionToken", registerResponse.session_token) ;
            
            // This mirrors the timeout handling for ConfigUpdate, but here the flag is read
            // without null checks. session_expiry is stored as seconds since the Unix epoch, which
            // is the form IsBeforeSessionExpiry compares against.
            if (registerResponse.config.ts.connection_profile.reauthentication_timeout.no_timeout) 
            {
                if (_secureStorageService.Exist("SytevikService/SessionTimeout")) {
                    _secureStorageService.Remove("SytevikService/SessionTimeout") ;
                }
            } 
            else
            {
                _logService.LogInfo($"Save session timeout {registerResponse.config.session_expiry.ToString()}") ;
                _secureStorageService.Set("SytevikService/SessionTimeout", ConvertToUnixTimestamp(registerResponse.config.session_expiry).ToString()) ;
            }

            // Each key is saved as its elements joined by commas, for example bytes 1, 200 and 3
            // become "1,200,3". GetKeyPairFromStorage splits on commas and parses each part as a
            // byte.
            _secureStorageService.Set("SytevikService/KeyPair_Private", 
                string.Join(",", registerResponse.config._keyPair.PrivateKey)) ;
            _secureStorageService.Set( "SytevikService/KeyPair_Public", 
                string.Join(",", registerResponse.config._keyPair.PublicKey)) ;
            _secureStorageService.Set("SytevikService/UserId", registerResponse.user_id) ;
        }

        /// <summary>
        /// Changes the given object in place and returns that same object. ts and
        /// connection_profile must be non-null, while each settings block may be null and is then
        /// skipped.
        /// </summary>
        private Configuration RedactConfiguration(Configuration configuration)
        {
            // Each password is stored in fragments before it is overwritten with "#", so
            // Retrieving can restore it. Null or empty passwords are neither stored nor changed.
            if (!string.IsNullOrEmpty(configuration.ts.connection_profile.signout_settings?.signout_password))
            {
                _secureStorageService.StoreValueInMultiFragements("SytevikService/Signout_password", configuration.ts.connection_profile.signout_settings.signout_password) ;
         
                configuration.ts.connection_profile.signout_settings.signout_password = "#" ; 
            }
            if (!string.IsNullOrEmpty(configuration.ts.connection_profile.disable_settings?.disable_password))
            {
                _secureStorageService.StoreValueInMultiFragements("SytevikService/Disable_password", configuration.ts.connection_profile.disable_settings.disable_password) ;

                configuration.ts.connection_profile.disable_settings.disable_password = "#" ; 
            }
            if (!string.IsNullOrEmpty(configuration.ts.connection_profile.pause_settings?.pause_password))
            {
                _secureStorageService.StoreValueInMultiFragements("SytevikService/Pause_password", configuration.ts.connection_profile.pause_settings.pause_password) ;
     
                configuration.ts.connection_profile.pause_settings.pause_password = "#" ; 
            }
            return configuration ;
        }

        /// <summary>
        /// Returns the saved token, or an empty string. With no saved token it returns empty. With
        /// a token but no timeout it returns the token. With both, it returns the token only while
        /// the current time is before the saved expiry.
        /// </summary>
        private string CheckIfSessionTokenIsExpire() 
        {
            if (_secureStorageService.Exist("SytevikService/SessionToken")) 
            {
                if (_secureStorageService.Exist("SytevikService/SessionTimeout")) 
                {
                        _logService.LogInfo("Session have timeout");
                        return IsBeforeSessionExpiry(_secureStorageService.Get("SytevikService/SessionTimeout")) 
                            ? _secureStorageService.RetrieveValueFromMultiFragements("SytevikService/SessionToken") 
                            : string.Empty;
                }
                else 
                {
                    _logService.LogInfo("Session is no timeout");
                    return _secureStorageService.RetrieveValueFromMultiFragements("SytevikService/SessionToken") ;
                }
            }
            _logService.LogInfo("Session token does not exist. User needs to authenticate");
            return string.Empty ;
        }

        /// <summary>
        /// Compares the current time, in Unix seconds, against the stored string. The test is
        /// strict: with "1000" stored, 999.5 gives true, while 1000 gives false.
        /// </summary>
        private static bool IsBeforeSessionExpiry(string sessionExpireTime) 
        {
            try 
            {
                // A string that double.Parse cannot read throws, and the catch below counts that
                // as expired.
                if (ConvertToUnixTimestamp(DateTime.UtcNow) < double.Parse(sessionExpireTime)) return true ;

                _logService.LogInfo($"Session token expires. Timeout: {sessionExpireTime}");
                return false ;
            }
            catch (Exception e) 
            {
                _logService.LogError($"Parse session expire time failed. Exception: {e.ToString()}") ;
                return false ;
            }
        }

        /// <summary>
        /// Returns fractional seconds since 1970-01-01. DateTime subtraction ignores Kind, so a
        /// local-time value is converted as if it were UTC.
        /// </summary>
        private static double ConvertToUnixTimestamp(DateTime sessionExpiry)
        {
            return (sessionExpiry - DateTime.UnixEpoch).TotalSeconds ;
        }

        /// <summary>
        /// Removes each saved key only if it exists. The passwords saved by RedactConfiguration are
        /// not among the keys removed here.
        /// </summary>
        private void RemoveSaveKeyInRegistry() 
        {
            _logService.LogInfo("Remove all saved key in secure storage");

            if (_secureStorageService.Exist("SytevikService/SessionToken")) {
                // The token was written in fragments, so it is removed with the fragment-aware
                // call instead of Remove.
                _secureStorageService.RemoveValueFromMultiFragements("SytevikService/SessionToken") ;
            }

            if (_secureStorageService.Exist( "SytevikService/SessionTimeout")) {
                _secureStorageService.Remove( "SytevikService/SessionTimeout") ;
            }

            if (_secureStorageService.Exist("SytevikService/KeyPair_Private")) {
                _secureStorageService.Remove(   "SytevikService/KeyPair_Private") ;
            }

            if (_secureStorageService.Exist("SytevikService/KeyPair_Public")) {
                _secureStorageService.Remove("SytevikService/KeyPair_Public") ;
            }

            if (_secureStorageService.Exist("SytevikService/UserId")) {
                _secureStorageService.Remove("SytevikService/UserId") ;
            }

            if (_secureStorageService.Exist("SytevikService/Reauthentication_timeout")) {
                _secureStorageService.Remove("SytevikService/Reauthentication_timeout") ;
            }

            if (_secureStorageService.Exist("SytevikService/MPASessionExpireTimeStamp")) {
                _secureStorageService.Remove("SytevikService/MPASessionExpireTimeStamp") ;
            }
        }

		/// <summary>
		/// Runs before any user SID is known and depends only on Service.Options. An empty path, or
		/// a null result from ReadPolicyFile, leaves PolicyData unset.
		/// </summary>
		private void LoadPolicyFile()
		{
            _logService.LogInfo("Load policy file") ;
            if (string.IsNullOrEmpty(Service.Options.PolicyFilePath))
            {
                _logService.LogInfo("Policy file does not exists") ;
                return ;
            }

			Configuration configuration = TamperProofingService.GetInstance.ReadPolicyFile(Service.Options.PolicyFilePath);
            if (configuration != null) 
            {
                _logService.LogInfo("Policy file loads successfully, public config") ; 
                PolicyData = configuration;
            }
		}

		/// <summary>
		/// Rebuilds the key pair saved by SaveUtilToRegistry. If either half is missing, it returns
		/// null.
		/// </summary>
		public TunnelConfig.KeyPair GetKeyPairFromStorage()
		{
			if(!_secureStorageService.Exist("SytevikService/KeyPair_Private") || !_secureStorageService.Exist("SytevikService/KeyPair_Public") ){
                return null;
            }
            // byte.Parse throws on any part that is not a number from 0 to 255, and nothing here
            // catches it. Note that the public key is passed first to the KeyPair constructor.
            byte[] publicKey = _secureStorageService.Get("SytevikService/KeyPair_Public").Split(",").Select(byte.Parse).ToArray() ;
            byte[] privateKey= _secureStorageService.Get("SytevikService/KeyPair_Private").Split(",").Select(byte.Parse).ToArray() ;
            return new TunnelConfig.KeyPair(publicKey, privateKey);
		}
	}
}
