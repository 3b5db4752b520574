/*
 * Backs a dialog that asks for a password before a pause, disable or sign-out request is sent over
 * IPC. Input arrives through Password, which gates the send button and the length warning. The
 * send command builds a tunnel or logout message, and the matching response handler either shows a
 * localized wrong-password message on error code 401 or asks the view to close through
 * RequestClose. While open, it listens for configuration changes and may close itself, first
 * running the command when the profile allows the action without a password. The view must call
 * HandleViewClosed to drop that subscription.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using ObdeVio;
using ObdeVio.Common;
using static ObdeVio.Common.Message;
using static ObdeVio.Common.StatusEnum;
using ObdeVio.Models;
using ObdeVio.UI;
using ObdeVio.ViewModels;
using static ObdeVio.IPC;

namespace MelteRex.ViewModel
{
    public class SecurityViewModel : ConnectionViewModel
    {
        /// <summary>
        /// This command wrapper is always executable and never raises CanExecuteChanged, so the
        /// enabled state of a bound control is not driven by it.
        /// </summary>
        public class Event : ICommand
        {
            public event EventHandler CanExecuteChanged;

            private readonly Action<object> _execute;

            public Event(Action<object> execute)
            {
                _execute = execute;
            }

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public void Execute(object parameter)
            {
                _execute(parameter);
            }
        }

        /// <summary>
        /// Behaves the same as Event; here it serves only the show/hide password toggle.
        /// </summary>
        public class EventPassword : ICommand
        {
            public event EventHandler CanExecuteChanged;

            private readonly Action<object> _execute;
            public EventPassword(Action<object> execute)
            {
                _execute = execute;
            }

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public void Execute(object parameter)
            {
                _execute(parameter);
            }
        }

        /// <summary>
        /// Fixed at construction, this selects which profile settings are read, which message is
        /// sent and which response handler is used.
        /// </summary>
        private readonly SecurityEvent _tunnelEvent;

        /// <summary>
        /// Left at the default Visibility value, which is Visible, so the masked password box shows
        /// first and the plain text box starts collapsed.
        /// </summary>
        private Visibility _passwordBox;
        private Visibility _passwordTextBox = Visibility.Collapsed;
        private Visibility _passwordWrong = Visibility.Collapsed;
        private Visibility _maxLengthPassword = Visibility.Collapsed;
        /// <summary>
        /// Doubles as a send lock: HandleEvent acts only while it is true and clears it before
        /// sending, and each response handler sets it back.
        /// </summary>
        private bool _isEnabledBtnEventTunnel;
        private ICommand _eventTunnelCommand;
        private ICommand _eventPasswordCommand;

        private string inputPassword { get; set; }
        private string passwordWrongMessage { get; set; }

        public SecurityViewModel(SecurityEvent tunnelEvent)
        {
            _tunnelEvent = tunnelEvent;
            // The IPC singleton holds this handler until HandleViewClosed runs, which keeps the
            // view model alive and reacting to configuration changes after its view is gone.
            IPC.GetInstance.ConfigurationChange += HandleConfigurationChange;
        }

        public void HandleViewClosed()
        {
            IPC.GetInstance.ConfigurationChange  -= HandleConfigurationChange;
        }

        void HandleConfigurationChange(object sender, IPCEventArgs e)
        {
            //Parse back the changed configuration
            ObdeVio.Models.Configuration configuration = IPC.Deserialize<ObdeVio.Models.Configuration>(e.Json);

            //A logo update changes nothing this dialog depends on
            if (configuration.logosChanged?.Count > 0)
            {
                return;
            }

            // Invoke runs the check synchronously on the UI thread, since it changes bound
            // properties and may raise RequestClose.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // A change that arrives after the connection view model has stopped waiting on
                // security is ignored.
                if(ViewProcessor.connectionViewModel.WaitingOnSecurity)
                {
                    var connectionProfile = configuration?.ts?.connection_profile;
                    if(connectionProfile == null)
                    {
                        System.Diagnostics.Trace.TraceInformation("Connection profile is null , close security dialog");
                        CloseSecurityDialog(_tunnelEvent);
                        return;
                    }

                    // Both values stay null when the matching settings object is missing, and a
                    // null allowed leaves the dialog open.
                    bool? allowed = default(bool?);
                    bool? promp_password = default(bool?);

                    //Check more setting about password and allow or denied signout/disable/pause session
                    switch (_tunnelEvent)
                    {
                        case SecurityEvent.Pause:
                            allowed = connectionProfile.pause_settings?.pause_allowed;
                            promp_password = connectionProfile.pause_settings?.pause_enforce_password;
                            break;
                        case SecurityEvent.Disable:
                            allowed = connectionProfile.disable_settings?.disable_allowed;
                            promp_password = connectionProfile.disable_settings?.disable_enforce_password;
                            break;
                        case SecurityEvent.SignOut:
                            allowed = connectionProfile.signout_settings?.signout_allowed;
                            promp_password = connectionProfile.signout_settings?.signout_enforce_password;
                            break;
                    }

                    // Allowed with password enforcement left null or false closes the dialog and
                    // sends at once. For example, pause_allowed true with pause_enforce_password
                    // null sends the pause. Allowed with enforcement true keeps the dialog open
                    // for input.
                    if(allowed != null)
                    {
                        //Normaly the allowed setting never change, just check for addition safe
                        if(allowed == true && promp_password != true)
                        {
                            //No need to promp dialog if allow signout/disable/pause without password
                            CloseSecurityDialog(_tunnelEvent, true);
                        }
                        else if(allowed == false)
                        {
                            //No need to promp dialog if not allow signout/disable/pause session
                            CloseSecurityDialog(_tunnelEvent);
                        }
                    }
                }
            });

        }

        /// <summary>
        /// Clears the shared WaitingForResponse flag, then re-enables the send lock before
        /// executing, because HandleEvent does nothing while the lock is false. The command is then
        /// sent with the current Password, which may still be an empty string.
        /// </summary>
        private void CloseSecurityDialog(SecurityEvent evt, bool executeCommand = false)
        {
            Trace.TraceInformation($"Ignore asking for {evt.ToString()} password, executeCommand {executeCommand.ToString()}");
            ViewProcessor.connectionViewModel.WaitingForResponse = false;
            IsEnabledBtnEventTunnel = true;
            if(executeCommand)
            {
                EventTunnelCommand.Execute(this);
            }
            OnRequestClose();
            return;
        }

        public event EventHandler RequestClose;

        protected void OnRequestClose()
        {
            // RequestClose is invoked directly, so the view must attach a handler before any close
            // path can run.
            RequestClose(this, EventArgs.Empty);
        }

        private void HandleEvent(object state)
        {
            if (_isEnabledBtnEventTunnel)
            {
                // The field is cleared without a property change notification, so a bound enabled
                // state is not refreshed here. It only blocks repeat sends until a response
                // handler restores it.
                _isEnabledBtnEventTunnel = false;
                var connectionProfile = ViewProcessor.connectionViewModel.ConfigurationData.ts.connection_profile;
                switch (_tunnelEvent)
                {
                    case SecurityEvent.Pause:
                        // Pause and Disable also store the entered password in the shared
                        // configuration's profile settings before sending; SignOut stores nothing.
                        ViewProcessor.connectionViewModel.ConfigurationData.ts.connection_profile.pause_settings.pause_password = Password;
                        // The command name is the lower-cased event name, for example "pause" for
                        // SecurityEvent.Pause.
                        UICommandTunnelMessage uiCommandPauseTunnelMessage = new UICommandTunnelMessage(new UICommandTunnel(SecurityEvent.Pause.ToString().ToLower(), Password));
                        IPC.GetInstance.SendCommand(uiCommandPauseTunnelMessage, PauseAuthenticationResponse);
                        break;
                    case SecurityEvent.Disable:
                        ViewProcessor.connectionViewModel.ConfigurationData.ts.connection_profile.disable_settings.disable_password = Password;
                        UICommandTunnelMessage uiCommandDisableTunnelMessage = new UICommandTunnelMessage(new UICommandTunnel(SecurityEvent.Disable.ToString().ToLower(), Password));
                        IPC.GetInstance.SendCommand(uiCommandDisableTunnelMessage, DisableAuthenticationResponse);
                        break;
                    case SecurityEvent.SignOut:
                        UICommandLogoutMessage uiCommandSignoutMessage = new UICommandLogoutMessage(new UICommandLogout(Password));
                        IPC.GetInstance.SendCommand(uiCommandSignoutMessage, SignoutAuthenticationResponse);
                        break;
                    // Any other event kind sends nothing and leaves the lock cleared until the
                    // password is edited again, since the Password setter recomputes it.
                    default:
                        break;
                }
            }
        }

        private void DisableAuthenticationResponse(object sender, IpcResponseEventArgs e)
        {
            Error error = IPC.Deserialize<Error>(e.Error);
            // Only error code 401 is treated as a rejected password, which keeps the dialog open
            // with the localized message; any other code closes the dialog. Either way the lock is
            // released by writing the field, so no change notification is raised.
            if (error.Code == 401)
            {
                PasswordWrongMessage = CommandErrorMessage.GetLocalizedString(error.Message, SecurityEvent.Disable);
                PasswordWrong = Visibility.Visible;

            }
            else
            {
                OnRequestClose();
            }
            _isEnabledBtnEventTunnel = true;
        }

        private void SignoutAuthenticationResponse(object sender, IpcResponseEventArgs e)
        {
            // Follows the same flow as DisableAuthenticationResponse, localizing the message for
            // sign-out.
            Error error = IPC.Deserialize<Error>(e.Error);
            if (error.Code == 401)
            {
                PasswordWrongMessage = CommandErrorMessage.GetLocalizedString(error.Message, SecurityEvent.SignOut);
                PasswordWrong = Visibility.Visible;
            }
            else
            {
                OnRequestClose();
            }
            _isEnabledBtnEventTunnel = true;
        }

        private void PauseAuthenticationResponse(object sender, IpcResponseEventArgs e)
        {
            Error error = IPC.Deserialize<Error>(e.Error);
            // Follows the same flow as DisableAuthenticationResponse, localizing the message for
            // pause.
            if (error.Code == 401)
            {
                PasswordWrongMessage = CommandErrorMessage.GetLocalizedString(error.Message, SecurityEvent.Pause);
                PasswordWrong = Visibility.Visible;
            }
            else
            {
                OnRequestClose();
            }
            _isEnabledBtnEventTunnel = true;
        }

        public ICommand EventTunnelCommand
        {
            get
            {
                // Created lazily around HandleEvent. A value assigned through the setter replaces
                // it, and CloseSecurityDialog then executes that replacement.
                if (_eventTunnelCommand == null)
                {
                    _eventTunnelCommand = new Event(HandleEvent);
                }
                return _eventTunnelCommand;
            }
            set => _eventTunnelCommand = value;
        }
        public ICommand EventPassWordCommand
        {
            get
            {
                if (_eventPasswordCommand == null)
                {
                    _eventPasswordCommand = new EventPassword(HandleEventPassword);
                }
                return _eventPasswordCommand;
            }
            set => _eventPasswordCommand = value;
        }

        public Visibility PasswordTextBox
        {
            get => _passwordTextBox;
            set
            {
                _passwordTextBox = value;
                OnPropertyChange("PasswordTextBox");
            }
        }
        public string PasswordWrongMessage
        {
            get => passwordWrongMessage;
            set
            {
                passwordWrongMessage = value;
                OnPropertyChange("PasswordWrongMessage");
            }
        }

        public Visibility PasswordBox
        {
            get => _passwordBox;
            set
            {
                _passwordBox = value;
                OnPropertyChange("PasswordBox");
            }
        }
        public Visibility MaxLengthPassword
        {
            get => _maxLengthPassword;
            set
            {
                _maxLengthPassword = value;
                OnPropertyChange("MaxLengthPassword");
            }
        }

        public bool IsEnabledBtnEventTunnel
        {
            get => _isEnabledBtnEventTunnel;
            set
            {
                _isEnabledBtnEventTunnel = value;
                OnPropertyChange("IsEnabledBtnEventTunnel");
            }
        }

        public Visibility PasswordWrong
        {
            get => _passwordWrong;
            set
            {
                _passwordWrong = value;
                OnPropertyChange("PasswordWrong");
            }
        }

        public string Password
        {
            get
            {
                // The getter never returns null: an unset value reads as an empty string, so the
                // Length checks below always have a string.
                if (inputPassword == null)
                {
                    inputPassword = "";
                }
                return inputPassword;
            }
            set
            {
                // Every edit hides the wrong-password message and recomputes the send lock and the
                // length warning. No change is raised for Password itself.
                inputPassword = value;
                PasswordWrong = Visibility.Collapsed;
                HandleIsEnabledBtnEventTunnel();
                HandleLengthPassword();
            }
        }
        private void HandleLengthPassword()
        {
            // For example, 64 characters keep the warning collapsed and 65 show it.
            // HandleIsEnabledBtnEventTunnel disables sending at the same limit, and an empty
            // password disables sending without showing the warning.
            MaxLengthPassword = Password.Length <= 64 ? Visibility.Collapsed : Visibility.Visible;
        }
        private void HandleIsEnabledBtnEventTunnel()
        {
            IsEnabledBtnEventTunnel = !string.IsNullOrEmpty(inputPassword) && Password.Length <= 64;
        }
        private void HandleEventPassword(object obj)
        {
            // Each call swaps which of the two boxes is visible. Raising Password afterwards makes
            // the newly shown box read the current text, since the Password setter does not
            // notify.
            if (PasswordBox == Visibility.Visible)
            {
                PasswordBox = Visibility.Collapsed;
                PasswordTextBox = Visibility.Visible;
                OnPropertyChange("Password");
            }
            else
            {
                PasswordBox = Visibility.Visible;
                PasswordTextBox = Visibility.Collapsed;
                OnPropertyChange("Password");
            }
        }
    }
}
