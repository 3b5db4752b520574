/*
 * Connects the service's publish/subscribe state events to a separate UI process over IPC.
 * StartProcessing attaches the IPC handlers for UI commands, subscribes to Tunnel, Configuration,
 * Authentication, DeviceStatus and FlowData events, and loads cached copies of configuration and
 * authentication. Each state event is forwarded to the UI as a typed command message; the
 * authentication token and the three configured passwords are replaced by "#" on the way. UI
 * commands are checked against the cached configuration and then republished. Pause, disable,
 * logout, login and diagnostics download are answered at once, while enable, pause_cancel and app
 * commands are parked in pending dictionaries keyed by message id until a later Tunnel or FlowData
 * event carries a response under that id.
 */
using RenbeRel.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using RenbeRel.Services.HashService;
using Microsoft.Win32;
using RenbeRel.Services.Logging;

namespace RenbeRel
{
    public sealed class UIStateManager : ControllerBase<UIStateManager>
    {
        /// <summary>
        /// Fetched once when the instance is built; every handler logs through this one reference.
        /// </summary>
        private readonly RenbeRel.Services.Logging.ILogService _logService = RenbeRel.Services.Logging.LogService.GetInstance;

        /// <summary>
        /// Crash dumps are bundled only when the Windows Error Reporting DumpFolder for
        /// RenbeRel.exe equals this exact string. Any other folder, including a different letter
        /// case or a trailing slash, drops the dumps from the bundle.
        /// </summary>
        private readonly string _expectedCrashDump = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Sytevik Security\CrashDump");

        /// <summary>
        /// This flag is to prevent the exception dialog from popping up a lot of times when the client restarts repeatedly
        /// </summary>
        private static bool alreadyShowExeptionDlg = false;

        /// <summary>
        /// Read by the logout, pause and disable checks and by LogoutUser. Configuration events
        /// replace it with the event's own object, not a clone, so the logosChanged reset in
        /// HandleConfigurationEvent acts on that shared object.
        /// </summary>
        private Configuration _configurationState;
        /// <summary>
        /// The Token inside is "#" once an Authentication event has arrived. Of this cache, only
        /// State is read here, by the logout handler.
        /// </summary>
        private Authentication _authenticationState;

        /// <summary>
        /// Enable and pause_cancel commands waiting for an answer, keyed by the UI message id. An
        /// entry is added by HandleTunnelCommandMessage and removed in HandleTunnelEvent when a
        /// tunnel response carries the same key.
        /// </summary>
        private readonly Dictionary<string, UICommandTunnelMessage> _pendingTunnelResponses = new Dictionary<string, UICommandTunnelMessage>();
        /// <summary>
        /// App commands waiting for an answer, keyed by the UI message id. An entry is added by
        /// HandleAppCommandMessage and removed in HandleFlowDataEvent when
        /// FlowData.commandResponses holds the same key.
        /// </summary>
        private readonly Dictionary<string, UICommandAppMessage> _pendingAppResponses = new Dictionary<string, UICommandAppMessage>();

        #region private methods
        /// <summary>
        /// Being private, this constructor cannot be called with new from outside the class.
        /// </summary>
        private UIStateManager() { }
        private void Initialize()
        {
            // A missing store value becomes an empty object, so the cache itself is never null.
            // Its nested fields can still be null, which is why the handlers use ?. chains.
            _configurationState = StateStore.GetInstance.ConfigurationData == null ? new Configuration() : StateStore.GetInstance.ConfigurationData.Clone();
            _authenticationState = StateStore.GetInstance.AuthenticationData == null ? new Authentication() : StateStore.GetInstance.AuthenticationData.Clone();
        }
        #endregion

        #region public methods
        /// <summary>
        /// The base call runs first and PublishControllerReady runs last. Ready is therefore
        /// announced only after the IPC handlers are attached and the cached state is loaded.
        /// </summary>
        public override void StartProcessing(bool restart = false)
        {
            base.StartProcessing(restart);
            IPC.GetInstance.UICommandTunnelMessageReceived += HandleTunnelCommandMessage;
            IPC.GetInstance.UICommandAppMessageReceived += HandleAppCommandMessage;
            IPC.GetInstance.UICommandLogoutMessageReceived += HandleLogoutCommandMessage;
            IPC.GetInstance.UICommandLoginMessageReceived += HandleLoginCommandMessage;
            IPC.GetInstance.UICommandDiagnosticsMessageReceived += HandleUICommandDiagnosticsMessage;
            Subscribe(typeof(Tunnel));
            Subscribe(typeof(Configuration));
            Subscribe(typeof(Authentication));
            Subscribe(typeof(DeviceStatus));
            Subscribe(typeof(FlowData));

            // Every start loads the cached state, so the logout and tunnel handlers have it
            // before the first Configuration or Authentication event arrives.
            Initialize();
            PublishControllerReady();
        }

        /// <summary>
        /// Undoes StartProcessing's subscriptions and IPC handlers, so a restart does not double them.
        /// </summary>
        public override void StopProcessing()
        {
            // These lines mirror StartProcessing: the same five IPC handlers and the same five
            // subscriptions.
            base.StopProcessing();
            IPC.GetInstance.UICommandTunnelMessageReceived -= HandleTunnelCommandMessage;
            IPC.GetInstance.UICommandAppMessageReceived -= HandleAppCommandMessage;
            IPC.GetInstance.UICommandLogoutMessageReceived -= HandleLogoutCommandMessage;
            IPC.GetInstance.UICommandLoginMessageReceived -= HandleLoginCommandMessage;
            IPC.GetInstance.UICommandDiagnosticsMessageReceived -= HandleUICommandDiagnosticsMessage;
            UnSubscribe(typeof(Tunnel));
            UnSubscribe(typeof(Configuration));
            UnSubscribe(typeof(Authentication));
            UnSubscribe(typeof(DeviceStatus));
            UnSubscribe(typeof(FlowData));
        }
        #endregion

        #region PubSub event handlers
        /// <summary>
        /// Works on a clone and sets Token to "#", so the real token is never sent over IPC to the
        /// UI. The clone is also what gets cached.
        /// </summary>
        protected override Task HandleAuthenticationEvent(PubSubEventArgs<Authentication> e)
        {
            _logService.LogInfo("Handle Authentication Event. Send to UI process");

            _authenticationState = e.State.Clone();
            _authenticationState.Token = "#";

            // The flag is set again on every event. Any other action clears it, so an earlier
            // extend request does not carry over to later events.
            if (e.Action == "Extend session for all apps")
            {
                _authenticationState.needExtendSession = true;
            }
            else
            {
                _authenticationState.needExtendSession = false;
            }

            SendIpcCommand(new AuthenticationCommand(_authenticationState));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Always forwards a clone of the tunnel. STATS events are marked SuppressLogMessage and
        /// skip the info log line; every other action is logged.
        /// </summary>
        protected override Task HandleTunnelEvent(PubSubEventArgs<Tunnel> e)
        {
            Tunnel myTunnel = e.State;
            TunnelCommand tunnelCommand = new TunnelCommand(myTunnel.Clone());
            if (e.Action.Equals("STATS"))
            {
                tunnelCommand.SuppressLogMessage = true;
            }
            else
            {
                _logService.LogInfo("Handle Tunnel Event (non stats). Send to UI process");
            }

            SendIpcCommand(tunnelCommand);

            // Pending enable and pause_cancel entries are not matched on RestartUI; they stay in
            // the dictionary until a later non-restart Tunnel event.
            if (e.Action.Equals("RestartUI"))
            {
                // no need to handle response from restart UI
                return Task.CompletedTask;
            }

            // see if we have a matching pending response for a tunnel
            foreach (KeyValuePair<string, CommandResponse> item in myTunnel.Info._commandResponses)
            {
                // Example: the UI sends "enable" with id "7", which is parked. A later Tunnel
                // event whose Info._commandResponses holds key "7" sends that response once. The
                // entry is removed first, so a later event carrying key "7" again sends nothing.
                if (_pendingTunnelResponses.TryGetValue(item.Key, out UICommandTunnelMessage pendingCommand))
                {
                    _pendingTunnelResponses.Remove(item.Key);

                    // Sends the response carried by the tunnel, not one built here.
                    IPC.GetInstance.SendResponse(item.Value);
     
                    _logService.LogInfo($"Publish response sent for {pendingCommand.Id}");

                    // A new message, so the command StateStore keeps for recovery stays as it was.
                    UICommandTunnelMessage responseSent = new UICommandTunnelMessage(new UICommandTunnel() { Type = "response_sent" }) { Id = pendingCommand.Id };

                    PubSubEventArgs<UICommandTunnelMessage> uiCommandTunnelEvent = new PubSubEventArgs<UICommandTunnelMessage>(responseSent, "");
                    Publish(uiCommandTunnelEvent);
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only the actions listed in the two branches update the cache and send to the UI. Any
        /// other action leaves the cache unchanged and sends nothing.
        /// </summary>
        protected override Task HandleConfigurationEvent(PubSubEventArgs<Configuration> e)
        {
            if(e.Action.Equals("ConfigUpdate") || e.Action.Equals("RestartUI") || e.Action.Equals("InitPolicy") || e.Action.Equals("LogoUpdate"))
            {
                _configurationState = e.State;
                _logService.LogInfo("Handle Configuration Event. Send to UI process");

                // The three passwords are replaced only on the clone. The cached object keeps the
                // stored hashes that the pause, disable and logout checks compare against.
                Configuration scrubbedconfiguration = _configurationState.Clone();
                scrubbedconfiguration.ts.connection_profile.signout_settings.signout_password = "#";
                scrubbedconfiguration.ts.connection_profile.pause_settings.pause_password = "#";
                scrubbedconfiguration.ts.connection_profile.disable_settings.disable_password = "#";

                SendIpcCommand(new ConfigurationCommand(scrubbedconfiguration));

                // The reset runs after the send and on the cached object, so the clone already
                // sent still lists the changed logos.
                if (e.Action.Equals("LogoUpdate"))
                {
                    _configurationState.logosChanged = new List<string>();
                }
            }
            else if (e.Action.Equals("GetConfig") || e.Action.Equals("ConfigAccessForbidden"))
            {
                // These actions also replace the cache, then send a clone of it.
                _configurationState = e.State;
                _logService.LogInfo("Handle Configuration Event. Send to UI process");
                SendIpcCommand(new ConfigurationCommand(_configurationState.Clone()));
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends the event's DeviceStatus object as it is, with no clone and no masking.
        /// </summary>
        protected override Task HandleDeviceEvent(PubSubEventArgs<DeviceStatus> e)
        {
            _logService.LogInfo("Handle Device Event. Send to UI process");

            SendIpcCommand(new DeviceStatusCommand(e.State));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Answers parked app commands from the flow data, then always sends a snapshot of it to
        /// the UI.
        /// </summary>
        protected override Task HandleFlowDataEvent(PubSubEventArgs<FlowData> e)
        {
            _logService.LogInfo("Handle Flow Data Event. Send to UI process");

            FlowData myflowData = e.State;

            // restart happens after sign out or disable
            // clean up pending commands from listener
            if (!e.Action.Equals("RestartUI"))
            {
                // The keys are copied first because entries are removed from commandResponses
                // during the loop. The copy is taken under the lock.
                lock (myflowData.globalLock)
                {
                    List<string> keysList = new List<string>(myflowData.commandResponses.Keys);
                    foreach (string key in keysList)
                    {
                        // Keys with no pending entry stay in commandResponses. Each match is sent
                        // once and removed from both collections, so it cannot be answered twice.
                        if (_pendingAppResponses.ContainsKey(key))
                        {
                            _pendingAppResponses.Remove(key);
                            IPC.GetInstance.SendResponse(myflowData.commandResponses[key]);
                            myflowData.commandResponses.Remove(key);
                        }
                    }
                }
            }
            // The clone is taken under the same lock, so the snapshot sent to the UI is not
            // changed part-way by other holders of globalLock.
            lock (myflowData.globalLock)
            {
                SendIpcCommand(new FlowDataCommand(myflowData.Clone()));
            }
            return Task.CompletedTask;
        }
        #endregion

        #region UI event message handler

        /// <summary>
        /// The UI always gets a CommandResponse with the same id. The logout event is published
        /// only when no check failed.
        /// </summary>
        public void HandleLogoutCommandMessage(object sender, IPC.IPCMessageEventArgs<UICommandLogoutMessage> e)
        {
            _logService.LogInfo($"Handle Logout Command from UI {e.Message.Command},{e.Message.Id}");

            PubSubEventArgs<UICommandLogoutMessage> uiCommandLogoutEvent = new PubSubEventArgs<UICommandLogoutMessage>(e.Message, "");
            CommandResponse commandResponse = new CommandResponse() { Error = new Error(), Result = new CommandResult(), Id = e.Message.Id };

            // A missing profile or missing signout settings count as sign-out allowed. This is the
            // opposite default from pause and disable, which treat missing settings as not
            // allowed.
            if (_configurationState.ts?.connection_profile?.signout_settings?.signout_allowed ?? true)
            {
                if (_configurationState.ts?.connection_profile?.signout_settings?.signout_enforce_password ?? false)
                {
                    // The entered password is hashed with the profile id and compared to the
                    // stored signout_password. The stored value must therefore be a hash made the
                    // same way, or every attempt gets INVALID_PASSWORD.
                    if (!HashService.HashPassword(e.Message.Params.Password, _configurationState.ts.connection_profile.id).Equals(_configurationState.ts.connection_profile.signout_settings.signout_password))
                    {
                        commandResponse.Error.Code = 401;
                        commandResponse.Error.Message = "INVALID_PASSWORD";
                    }
                }
            }
            else
            {
                commandResponse.Error.Code = 401;
                commandResponse.Error.Message = "PROFILE_NOT_ALLOW";
            }

            // Code stays 0 unless one of the checks above set it to 401.
            if (commandResponse.Error.Code == 0)
            {
                // tell the extension to get ready to sign out
                if (_authenticationState.State == "UNAUTHENTICATED")
                {
                    // When the cached authentication state is UNAUTHENTICATED, the event action
                    // tells subscribers to sign out the default tunnel. Otherwise the action stays
                    // "".
                    uiCommandLogoutEvent.Action = "sign out default tunnel";
                }
                Publish(uiCommandLogoutEvent);
            }

            IPC.GetInstance.SendResponse(commandResponse);
        }

        /// <summary>
        /// Login runs no checks. The success response goes to the UI before the event is published.
        /// </summary>
        public void HandleLoginCommandMessage(object sender, IPC.IPCMessageEventArgs<UICommandLoginMessage> e)
        {
            _logService.LogInfo($"Handle Login Command from UI {e.Message.Command},{e.Message.Id}");

            PubSubEventArgs<UICommandLoginMessage> uiCommandLoginEvent = new PubSubEventArgs<UICommandLoginMessage>(e.Message, "");
            CommandResponse commandResponse = new CommandResponse() { Error = new Error(), Result = new CommandResult(), Id = e.Message.Id };

            // nothing to check, just send back a success
            IPC.GetInstance.SendResponse(commandResponse);

            Publish(uiCommandLoginEvent);
        }

        /// <summary>
        /// Every diagnostics command is published at the end. Only "download" gets a direct IPC
        /// response, and it is sent after the bundle task has finished.
        /// </summary>
        public async void HandleUICommandDiagnosticsMessage(object sender, IPC.IPCMessageEventArgs<UICommandDiagnosticsMessage> e)
        {
            _logService.LogInfo($"Handle Diagnostics Command from UI {e.Message.Command},{e.Message.Id},{e.Message.Params.Type}");

            PubSubEventArgs<UICommandDiagnosticsMessage> uiCommandDiagnosticsEvent = new PubSubEventArgs<UICommandDiagnosticsMessage>(e.Message, "");
            DiagnosticsResponse commandResponse = new DiagnosticsResponse(){ Error = new Error(), Result = new DiagnosticsResult(), Id = e.Message.Id };

            RegistryKey regKey;

            // EnableLogDetail gives 1 and DisableLogDetail gives 0. Other types leave 0, but the
            // registry write below skips them.
            int value = 0;
            switch(uiCommandDiagnosticsEvent.State.Params.Type)
            {
                case "EnableLogDetail":
                    value = 1;
                    break;
                case "DisableLogDetail":
                    value = 0;
                    break;
            }
            if (uiCommandDiagnosticsEvent.State.Params.Type == "EnableLogDetail" || uiCommandDiagnosticsEvent.State.Params.Type == "DisableLogDetail")
            {
                // OpenSubKey returns null when the key is missing, so the key is created instead.
                // The DWORD IsGetLogDetails value is then written under HKLM.
                regKey = Registry.LocalMachine.OpenSubKey(TamperProofingManager.SytevikClientRegistryInfo.REGISTRY_PATH, RegistryKeyPermissionCheck.ReadWriteSubTree) ?? Registry.LocalMachine.CreateSubKey(TamperProofingManager.SytevikClientRegistryInfo.REGISTRY_PATH, RegistryKeyPermissionCheck.ReadWriteSubTree);
                regKey?.SetValue("IsGetLogDetails", value, RegistryValueKind.DWord);
            }
            if (uiCommandDiagnosticsEvent.State.Params.Type == "download")
            {
                // GetRandomFileName yields a name such as "abcdefgh.ijk", so each download gets
                // its own folder like "msc-abcdefgh.ijk" under the logged-in user's local app
                // data.
                string logPath = Path.Combine(TamperProofingManager.GetInstance.GetLoginUserLocalAppDataPath(), $"msc-{Path.GetRandomFileName()}");
                string? dumpPath = null;
                regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\RenbeRel.exe");
                if (regKey != null)
                {
                    dumpPath = regKey.GetValue("DumpFolder")?.ToString();
                }
                _logService.LogInfo($"Log path: {logPath} , expected crash dump location {_expectedCrashDump} , actual crash dump location {dumpPath}");

                // A missing LocalDumps key or DumpFolder value leaves dumpPath null. That also
                // fails this comparison, and ZipLogService then gets null as its dump path.
                if (dumpPath != _expectedCrashDump)
                {
                    _logService.LogInfo($"Dump folder is located at unexpected folder");
                    dumpPath = null;
                }

                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);
                }
                // If bundling succeeds, the UI is sent the new folder. If it fails, the UI is sent
                // the regular user log file path together with BUNDLE_CREATION_FAILED.
                ZipLogService zipLogService = new ZipLogService(logPath, dumpPath);
                if (await zipLogService.BundleLogs())
                {
                    commandResponse.Result.PathFolder = logPath;
                    _logService.LogInfo("Log bundle created successfully");
                }
                else
                {
                    commandResponse.Result.PathFolder = LogService.GetInstance.UserLogFilePath;
                    commandResponse.Error.Code = Error.BUNDLE_CREATION_FAILED;
                    commandResponse.Error.Message = "BUNDLE_CREATION_FAILED";
                    _logService.LogInfo("Log bundle creation failed");
                }
                IPC.GetInstance.SendResponse(commandResponse);
            }
            Publish(uiCommandDiagnosticsEvent);
        }

        /// <summary>
        /// No response is sent here. The answer arrives later through HandleFlowDataEvent once
        /// FlowData.commandResponses holds this id.
        /// </summary>
        public void HandleAppCommandMessage(object sender, IPC.IPCMessageEventArgs<UICommandAppMessage> e)
        {
            _logService.LogInfo($"Handle App Command from UI {e.Message.Command},{e.Message.Id},{e.Message.Params.Type}");

            PubSubEventArgs<UICommandAppMessage> uiCommandAppEvent = new PubSubEventArgs<UICommandAppMessage>(e.Message, "");
            CommandResponse commandResponse = new CommandResponse() { Error = new Error(), Result = new CommandResult(), Id = e.Message.Id };

            // With a duplicate id, the first parked message is kept and this one is only logged.
            // It is still published below.
            if (!_pendingAppResponses.ContainsKey(commandResponse.Id))
            {
                _pendingAppResponses.Add(e.Message.Id, e.Message);
            }
            else
            {
                _logService.LogInfo($"Error adding pending response for tunnel command {e.Message.Params.Type} (dup id {e.Message.Id})");
            }
            Publish(uiCommandAppEvent);
        }

        /// <summary>
        /// Pause and disable are checked and answered at once. Enable and pause_cancel are parked
        /// for a later Tunnel event. Any other type is neither published nor answered.
        /// </summary>
        public void HandleTunnelCommandMessage(object sender, IPC.IPCMessageEventArgs<UICommandTunnelMessage> e)
        {
            _logService.LogInfo($"Handle Tunnel Command from UI {e.Message.Command},{e.Message.Id},{e.Message.Params.Type}");

            PubSubEventArgs<UICommandTunnelMessage> uiCommandTunnelEvent = new PubSubEventArgs<UICommandTunnelMessage>(e.Message, "");
            CommandResponse commandResponse = new CommandResponse() { Error = new Error(), Result = new CommandResult(), Id = e.Message.Id };

            switch (e.Message.Params.Type)
            {
                case "pause":
                    // Pause uses its own response type so it can carry the end time. A missing
                    // profile or pause setting counts as pause not allowed.
                    PauseResponse pauseResponse = new PauseResponse() { Error = new Error(), Result = new PauseResult(), Id = e.Message.Id };

                    // A missing profile or missing pause settings count as not allowed, so the
                    // response is 401 PROFILE_NOT_ALLOW.
                    if (_configurationState.ts?.connection_profile?.pause_settings?.pause_allowed ?? false)
                    {
                        // Check to see if enforce password
                        if (_configurationState.ts.connection_profile.pause_settings.pause_enforce_password)
                        {
                            if (!HashService.HashPassword(e.Message.Params.Password, _configurationState.ts.connection_profile.id).Equals(_configurationState.ts.connection_profile.pause_settings.pause_password))
                            {
                                pauseResponse.Error.Code = 401;
                                pauseResponse.Error.Message = "INVALID_PASSWORD";
                            }
                        }
                    }
                    else
                    {
                        pauseResponse.Error.Code = 401;
                        pauseResponse.Error.Message = "PROFILE_NOT_ALLOW";
                    }

                    // The event is published before PauseEndTime is filled. The response, which
                    // carries pause_timeout from the cached configuration, is sent last.
                    if (pauseResponse.Error.Code == 0)
                    {
                        Publish(uiCommandTunnelEvent);
                        pauseResponse.Result.PauseEndTime = _configurationState.ts.connection_profile.pause_settings.pause_timeout;
                    }

                    _logService.LogInfo($"Sending Tunnel Pause command response");
                    IPC.GetInstance.SendResponse(pauseResponse);
                    break;
                case "disable":
                    // Same checks as pause, with the disable settings, answered with a plain
                    // CommandResponse.
                    if (_configurationState.ts?.connection_profile?.disable_settings?.disable_allowed ?? false)
                    {
                        // Check to see if enforce password
                        if (_configurationState.ts.connection_profile.disable_settings.disable_enforce_password)
                        {
                            if (!HashService.HashPassword(e.Message.Params.Password, _configurationState.ts.connection_profile.id).Equals(_configurationState.ts.connection_profile.disable_settings.disable_password))
                            {
                                commandResponse.Error.Code = 401;
                                commandResponse.Error.Message = "INVALID_PASSWORD";
                            }
                        }
                    }
                    else
                    {
                        commandResponse.Error.Code = 401;
                        commandResponse.Error.Message = "PROFILE_NOT_ALLOW";
                    }

                    if (commandResponse.Error.Code == 0)
                    {
                        Publish(uiCommandTunnelEvent);
                    }

                    _logService.LogInfo($"Sending Tunnel Disable command response");
                    IPC.GetInstance.SendResponse(commandResponse);
                    break;

                // For all above are send immediately, below send via response to content script, need to save the pending reply
                case "enable":
                case "pause_cancel":
                    if (!_pendingTunnelResponses.ContainsKey(commandResponse.Id))
                    {
                        // Parked until HandleTunnelEvent finds this id in a tunnel's command
                        // responses. A duplicate id keeps the first parked message, and the event
                        // is still published.
                        _pendingTunnelResponses.Add(e.Message.Id, e.Message);
                    }
                    else
                    {
                        _logService.LogInfo($"Error adding pending response for tunnel command {e.Message.Params.Type} (dup id {e.Message.Id})");
                    }
                    Publish(uiCommandTunnelEvent);
                    break;

                default:
                    break;
            }

        }

        /// <summary>
        /// While the session is locked the command is dropped, not queued. The UI sees the state
        /// only when a later event is sent after unlock. This method is static so that
        /// ShowMessageBox can use it.
        /// </summary>
        private static void SendIpcCommand(IpcCommand command)
        {
            if (!Service.IsSessionLocked)
            {
                IPC.GetInstance.SendCommand(command);
            }
        }
        #endregion

        #region public helper to perform ui events
        /// <summary>
        /// Always publishes a logout event. Its action is "sign out on always on mode" when the
        /// valid cached configuration uses always_on mode, and an empty string otherwise.
        /// </summary>
        public void LogoutUser()
        {
            string additionalReason = string.Empty;
            // isValid is checked before ts.connection_profile is read. A null or invalid
            // configuration simply gives the empty reason.
            if (_configurationState != null && _configurationState.isValid())
            {
                // for always on mode, pass the reason along with the logout event
                if (_configurationState.ts.connection_profile.connection_mode?.Equals("always_on") == true)
                {
                    additionalReason = "sign out on always on mode";
                    _logService.LogInfo("Connection mode is always on, do not logout session");
                }
            }
            PubSubEventArgs<UICommandLogoutMessage> uiCommandLogoutEvent = new PubSubEventArgs<UICommandLogoutMessage>(new UICommandLogoutMessage(new UICommandLogout("")), additionalReason);
            Publish(uiCommandLogoutEvent);
        }

        /// <summary>
        /// driverLoadFailed is sent every time. somethingWrong is sent at most once while the
        /// process runs, and any other type is ignored.
        /// </summary>
        public static void ShowMessageBox(string type, string additionalInfo)
        {
            UICommandMessageBox uiCommanrUIMessageBox = new UICommandMessageBox(new UICommandMessage(type, additionalInfo));

            switch (type)
            {
                case UICommandMessage.driverLoadFailed:

                    SendIpcCommand(uiCommanrUIMessageBox);
                    break;
                case UICommandMessage.somethingWrong:
                    if (!alreadyShowExeptionDlg)
                    {
                        // The static flag is set before sending and never reset. A dialog dropped
                        // because the session was locked still blocks every later somethingWrong
                        // dialog.
                        alreadyShowExeptionDlg = true;
                        SendIpcCommand(uiCommanrUIMessageBox);
                    }
                    break;
            }
        }
        #endregion

        #region nested class
        /// <summary>
        /// Each nested command class fixes the JSON "command" name that the UI sees and puts its
        /// payload in Params.
        /// </summary>
        public class ConfigurationCommand : CommandMessage<Configuration>
        {
            [JsonPropertyName("command")]
            public override string Command { get; set; } = "configuration";

            public ConfigurationCommand(Configuration configuration)
            {
                Params = configuration;
            }
        }

        // For Tunnel for configuration changes and license changes
        public class TunnelCommand : CommandMessage<Tunnel>
        {
            [JsonPropertyName("command")]
            public override string Command { get; set; } = "Tunnel";

            public TunnelCommand(Tunnel Tunnel)
            {
                Params = Tunnel;
            }
        }

        // For logout
        public class AuthenticationCommand : CommandMessage<Authentication>
        {
            [JsonPropertyName("command")]
            public override string Command { get; set; } = "authentication";

            public AuthenticationCommand(Authentication authentication)
            {
                Params = authentication;
            }
        }

        public class DeviceStatusCommand : CommandMessage<DeviceStatus>
        {
            [JsonPropertyName("command")]
            public override string Command { get; set; } = "device";

            public DeviceStatusCommand(DeviceStatus deviceStatus)
            {
                Params = deviceStatus;
            }
        }

        // For Messages in UI
        public class FlowDataCommand : CommandMessage<FlowData>
        {
            [JsonPropertyName("command")]
            public override string Command { get; set; } = "flow";

            public FlowDataCommand(FlowData flowData)
            {
                Params = flowData;
            }
        }

        /// <summary>
        /// Payload for UICommandMessageBox. AdditionalInfo has no JsonPropertyName, so its JSON
        /// name follows the serializer's settings.
        /// </summary>
        public class UICommandMessage
        {
            /// <summary>
            /// These constants are the values ShowMessageBox matches on, and they are sent to the
            /// UI as the type.
            /// </summary>
            public const string driverLoadFailed = "driver load failed";
            public const string somethingWrong = "some thing went wrong";

            [JsonPropertyName("type")]
            public string Type { get; set; }

            public string AdditionalInfo { get; set; }

            public UICommandMessage(string type, string additionalInfo)
            {
                Type = type;
                AdditionalInfo = additionalInfo;
            }
        }

        public class UICommandMessageBox : CommandMessage<UICommandMessage>
        {
            [JsonPropertyName("command")]
            public override string Command { get; set; } = "message";

            public UICommandMessageBox(UICommandMessage uiCommand)
            {
                Params = uiCommand;
            }
        }
        #endregion

    }
}
