using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using MelteRex.UI.Dialogs;
using ObdeVio.Models;
using ObdeVio.UI;
using ObdeVio.UI.Dialogs;
using static ObdeVio.Common.StatusEnum;
using Languages = MelteRex.Properties.Languages;

namespace ObdeVio.ViewModels
{
    /// <summary>
    /// State the service pushes (authentication, configuration, device, tunnel) and the connection
    /// commands of the menus. The shared instance lives in ViewProcessor.connectionViewModel.
    /// </summary>
    public class ConnectionViewModel : INotifyPropertyChanged
    {
        #region Command
        /// <summary>
        /// Command whose availability comes from a predicate; RaiseCanExecuteChanged raises the event
        /// on the UI thread, since the service's events arrive on the IPC thread.
        /// </summary>
        public class RelayCommand : ICommand
        {
            public event EventHandler CanExecuteChanged;

            private readonly Action<object> _execute;
            private readonly Predicate<object> _canExecute;

            public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
            {
                _execute = execute;
                _canExecute = canExecute;
            }

            public bool CanExecute(object parameter)
            {
                return _canExecute == null || _canExecute(parameter);
            }

            public void Execute(object parameter)
            {
                _execute(parameter);
            }

            public void RaiseCanExecuteChanged()
            {
                Application.Current.Dispatcher.Invoke(() => CanExecuteChanged?.Invoke(this, EventArgs.Empty));
            }
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        private Authentication _authenticationData = new Authentication();
        private Configuration _configurationData = new Configuration();
        private DeviceStatus _deviceData = new DeviceStatus();
        private Tunnel _tunnelData = new Tunnel();
        private bool _isExpired;

        /// <summary>
        /// The event the open (or next) SecurityDialog asks the password for.
        /// </summary>
        private SecurityEvent _securityEvent;
        private SecurityDialog _securityDialog;

        private readonly RelayCommand _pauseCommand;
        private readonly RelayCommand _resumeCommand;
        private readonly RelayCommand _disableCommand;
        private readonly RelayCommand _enableCommand;
        private readonly RelayCommand _signOutCommand;
        private readonly RelayCommand _securityCommand;
        private readonly RelayCommand _diagnosticsCommand;
        private readonly RelayCommand _reAuthenticateCommand;

        public ConnectionViewModel()
        {
            _pauseCommand = new RelayCommand(_ => RunSecurityEvent(SecurityEvent.Pause),
                _ => IsIdleAndAuthenticated && ConnectionProfile?.pause_settings?.pause_allowed == true && TunnelStatus != Tunnel.PAUSED && TunnelStatus != Tunnel.DISABLED);
            _resumeCommand = new RelayCommand(_ => SendTunnelCommand("pause_cancel"), _ => !WaitingForResponse && TunnelStatus == Tunnel.PAUSED);
            _disableCommand = new RelayCommand(_ => RunSecurityEvent(SecurityEvent.Disable),
                _ => IsIdleAndAuthenticated && ConnectionProfile?.disable_settings?.disable_allowed == true && TunnelStatus != Tunnel.DISABLED);
            _enableCommand = new RelayCommand(_ => SendTunnelCommand("enable"), _ => !WaitingForResponse && TunnelStatus == Tunnel.DISABLED);
            _signOutCommand = new RelayCommand(_ => RunSecurityEvent(SecurityEvent.SignOut),
                _ => IsIdleAndAuthenticated && ConnectionProfile?.signout_settings?.signout_allowed != false);
            _securityCommand = new RelayCommand(_ => ShowSecurityDialog(), _ => WaitingOnSecurity);
            _diagnosticsCommand = new RelayCommand(_ => ShowDiagnosticsDialog(), _ => !WaitingForResponse);
            _reAuthenticateCommand = new RelayCommand(_ => Authenticate(), _ => ViewProcessor.browser == null);

            // Only the shared instance listens to the service: SecurityViewModel derives from this
            // class, and each SecurityDialog creates one.
            if (GetType() == typeof(ConnectionViewModel))
            {
                IPC.GetInstance.AuthenticationChange += HandleAuthenticationChange;
                IPC.GetInstance.ConfigurationChange += HandleConfigurationChange;
                IPC.GetInstance.DeviceChange += HandleDeviceChange;
                IPC.GetInstance.TunnelChange += HandleTunnelChange;
            }
        }

        #region Commands
        public ICommand PauseCommand => _pauseCommand;
        public ICommand ResumeCommand => _resumeCommand;
        public ICommand DisableCommand => _disableCommand;
        public ICommand EnableCommand => _enableCommand;
        public ICommand SignOutCommand => _signOutCommand;
        /// <summary>
        /// Shows the pending SecurityDialog, or brings it to the front when it is already open.
        /// </summary>
        public ICommand SecurityCommand => _securityCommand;
        public ICommand DiagnosticsCommand => _diagnosticsCommand;
        public ICommand ReAuthenticateCommand => _reAuthenticateCommand;
        #endregion

        #region Properties
        /// <summary>
        /// True while a SecurityDialog is open and the tunnel or sign-out command waits on its
        /// password.
        /// </summary>
        public bool WaitingOnSecurity { get; set; }

        /// <summary>
        /// True while a command or dialog is pending; the menu commands are unavailable meanwhile.
        /// </summary>
        public bool WaitingForResponse { get; set; }

        public Authentication AuthenticationData
        {
            get => _authenticationData;
            set
            {
                _authenticationData = value;
                OnPropertyChange("AuthenticationData");
                OnPropertyChange("IsAuthenticated");
            }
        }

        public Configuration ConfigurationData
        {
            get => _configurationData;
            set
            {
                _configurationData = value;
                OnPropertyChange("ConfigurationData");
                OnPropertyChange("PostureErrors");
            }
        }

        /// <summary>
        /// The failed posture checks of the configuration, one localized line each.
        /// </summary>
        public List<string> PostureErrors => Common.Message.PostureCheckError.GetLocalizedStrings(ConfigurationData?.posture_status?.postures);

        public DeviceStatus DeviceData
        {
            get => _deviceData;
            set
            {
                _deviceData = value;
                OnPropertyChange("DeviceData");
            }
        }

        public Tunnel TunnelData
        {
            get => _tunnelData;
            set
            {
                _tunnelData = value;
                OnPropertyChange("TunnelData");
                OnPropertyChange("ConnectionDuration");
                OnPropertyChange("RemainingPauseDisable");
                OnPropertyChange("TimeLeft");
            }
        }

        public bool IsAuthenticated => AuthenticationData.State == Authentication.AUTHENTICATION_STATE_AUTHENTICATED
            || AuthenticationData.State == Authentication.AUTHENTICATION_STATE_REAUTHENTICATE;

        /// <summary>
        /// True under a fail-closed policy, where the network stays blocked while signed out; it
        /// follows ViewProcessor.FailureMode, which outlives a sign-out.
        /// </summary>
        public bool IsFailClosed => ViewProcessor.FailureMode == ConnectionProfile.FAILURE_MODE_CLOSE;

        /// <summary>
        /// True after a sign-out caused by the session expiring, until the next sign-in.
        /// </summary>
        public bool IsExpired
        {
            get => _isExpired;
            set
            {
                _isExpired = value;
                OnPropertyChange("IsExpired");
            }
        }

        public TimeSpan ConnectionDuration => TimeSpan.FromSeconds(TunnelData.Info?.Duration ?? 0);

        public TimeSpan RemainingPauseDisable => TimeSpan.FromSeconds(TunnelData.Info?.RemainingPauseDisable ?? 0);

        /// <summary>
        /// Time left of a pause or disable, in whole days or hours rounded up, e.g. "2 hours left";
        /// empty when none runs.
        /// </summary>
        public string TimeLeft
        {
            get
            {
                TimeSpan left = RemainingPauseDisable;
                if (left <= TimeSpan.Zero)
                {
                    return string.Empty;
                }
                if (left.TotalDays >= 1)
                {
                    int days = (int)Math.Ceiling(left.TotalDays);
                    return $"{days} {(days == 1 ? Languages.Resources.MenuDialog_ContentTime_DayLeft : Languages.Resources.MenuDialog_ContentTime_DaysLeft)}";
                }
                int hours = (int)Math.Ceiling(left.TotalHours);
                return $"{hours} {(hours == 1 ? Languages.Resources.MenuDialog_ContentTime_HourLeft : Languages.Resources.MenuDialog_ContentTime_HoursLeft)}";
            }
        }

        private ConnectionProfile ConnectionProfile => ConfigurationData?.ts?.connection_profile;

        private string TunnelStatus => TunnelData.Info?.Status;

        private bool IsIdleAndAuthenticated => !WaitingForResponse && IsAuthenticated;
        #endregion

        #region Public methods
        /// <summary>
        /// Sets WaitingForResponse and lets every command re-evaluate; the dialogs call it with
        /// false when they close.
        /// </summary>
        public void RaiseCanExecuteChanged(bool waitingForResponse)
        {
            WaitingForResponse = waitingForResponse;
            RefreshCommands();
        }

        /// <summary>
        /// Drops the session's data at sign-out; the device state stays, as it does not depend on
        /// the session.
        /// </summary>
        public void ClearData(bool sessionExpired)
        {
            ConfigurationData = new Configuration();
            TunnelData = new Tunnel();
            IsExpired = sessionExpired;
            WaitingOnSecurity = false;
            RaiseCanExecuteChanged(false);
        }

        /// <summary>
        /// Opens the sign-in browser as a modal window and sends the token it returns to the
        /// service. Returns true when a token was sent.
        /// </summary>
        public bool Authenticate()
        {
            ViewProcessor.browser = new WebViewWindow();
            _reAuthenticateCommand.RaiseCanExecuteChanged();
            bool? signedIn = ViewProcessor.browser.ShowDialog();
            string token = ViewProcessor.browser.ResultAuthentication;
            ViewProcessor.browser.Dispose();
            ViewProcessor.browser = null;
            _reAuthenticateCommand.RaiseCanExecuteChanged();
            if (signedIn != true)
            {
                Trace.TraceInformation($"ConnectionViewModel: sign-in not completed: {token}");
                // A sign-in that failed (rather than one the user closed) leaves a fail-closed
                // network blocked, which FailedClosedDialog tells with the failure's reason.
                if (!string.IsNullOrEmpty(token) && IsFailClosed)
                {
                    ViewProcessor.OnFailedClosed(new List<string> { token });
                }
                return false;
            }
            IPC.GetInstance.SendCommand(new UICommandLoginMessage(new UICommandLogin(token)));
            return true;
        }
        #endregion

        protected void OnPropertyChange(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region IPC event handlers
        private void HandleAuthenticationChange(object sender, IPC.IPCEventArgs e)
        {
            AuthenticationData = IPC.Deserialize<Authentication>(e.Json);
            if (AuthenticationData.State == Authentication.AUTHENTICATION_STATE_AUTHENTICATED)
            {
                IsExpired = false;
            }
            RefreshCommands();
        }

        private void HandleConfigurationChange(object sender, IPC.IPCEventArgs e)
        {
            ConfigurationData = IPC.Deserialize<Configuration>(e.Json);
            ViewProcessor.FailureMode = ConnectionProfile?.failure_mode ?? ConnectionProfile.FAILURE_MODE_OPEN;
            OnPropertyChange("IsFailClosed");
            RefreshCommands();
        }

        private void HandleDeviceChange(object sender, IPC.IPCEventArgs e)
        {
            DeviceData = IPC.Deserialize<DeviceStatus>(e.Json);
        }

        /// <summary>
        /// Statistics arrive every second; only a change of status updates the tray icon and the
        /// commands.
        /// </summary>
        private void HandleTunnelChange(object sender, IPC.IPCEventArgs e)
        {
            string oldStatus = TunnelStatus;
            TunnelData = IPC.Deserialize<Tunnel>(e.Json);
            if (TunnelStatus != oldStatus)
            {
                Trace.TraceInformation($"ConnectionViewModel: tunnel status {oldStatus} -> {TunnelStatus}");
                App.ViewProcessor?.UpdateTrayIcon(TunnelStatus);
                RefreshCommands();
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// ReAuthenticateCommand is left out: FailedClosedDialog closes on its CanExecuteChanged,
        /// which Authenticate raises when a sign-in starts.
        /// </summary>
        private void RefreshCommands()
        {
            _pauseCommand.RaiseCanExecuteChanged();
            _resumeCommand.RaiseCanExecuteChanged();
            _disableCommand.RaiseCanExecuteChanged();
            _enableCommand.RaiseCanExecuteChanged();
            _signOutCommand.RaiseCanExecuteChanged();
            _securityCommand.RaiseCanExecuteChanged();
            _diagnosticsCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Pause, disable and sign-out ask for a password in a SecurityDialog when the profile
        /// enforces one; otherwise the command is sent at once.
        /// </summary>
        private void RunSecurityEvent(SecurityEvent securityEvent)
        {
            bool enforcePassword = securityEvent switch
            {
                SecurityEvent.Pause => ConnectionProfile.pause_settings.pause_enforce_password,
                SecurityEvent.Disable => ConnectionProfile.disable_settings.disable_enforce_password,
                _ => ConnectionProfile?.signout_settings?.signout_enforce_password == true
            };
            if (enforcePassword)
            {
                _securityEvent = securityEvent;
                WaitingOnSecurity = true;
                ShowSecurityDialog();
                return;
            }
            if (securityEvent == SecurityEvent.SignOut)
            {
                RaiseCanExecuteChanged(true);
                IPC.GetInstance.SendCommand(new UICommandLogoutMessage(new UICommandLogout("")), HandleCommandResponse);
                return;
            }
            SendTunnelCommand(securityEvent.ToString().ToLower());
        }

        /// <summary>
        /// type is pause, disable, enable or pause_cancel (the service's name for resume).
        /// </summary>
        private void SendTunnelCommand(string type)
        {
            RaiseCanExecuteChanged(true);
            IPC.GetInstance.SendCommand(new UICommandTunnelMessage(new UICommandTunnel(type, "")), HandleCommandResponse);
        }

        private void HandleCommandResponse(object sender, IPC.IpcResponseEventArgs e)
        {
            Error error = IPC.Deserialize<Error>(e.Error);
            if (error.Code != 0)
            {
                Trace.TraceInformation($"ConnectionViewModel: command refused {error.Code} {error.Message}");
            }
            RaiseCanExecuteChanged(false);
        }

        private void ShowSecurityDialog()
        {
            if (_securityDialog != null)
            {
                _securityDialog.Activate();
                return;
            }
            _securityDialog = new SecurityDialog(_securityEvent);
            _securityDialog.Closed += (_, _) =>
            {
                _securityDialog = null;
                WaitingOnSecurity = false;
                RaiseCanExecuteChanged(false);
            };
            RaiseCanExecuteChanged(true);
            _securityDialog.Show();
        }

        private void ShowDiagnosticsDialog()
        {
            DiagnosticsDialog diagnosticsDialog = new DiagnosticsDialog();
            diagnosticsDialog.Closed += (_, _) => RaiseCanExecuteChanged(false);
            RaiseCanExecuteChanged(true);
            diagnosticsDialog.Show();
        }
        #endregion
    }
}
