using System;
using System.ComponentModel;
using System.Windows.Input;
using ObdeVio.UI;

namespace ObdeVio.ViewModels
{
    /// <summary>
    /// View model of LoginDialog: its login button opens the sign-in browser.
    /// </summary>
    public class LoginViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Not raised: after a sign-in the dialog stays hidden until ViewProcessor closes it on the
        /// service's AUTHENTICATED, so the application never has zero open windows.
        /// </summary>
        public event EventHandler RequestClose;

        private bool _isEnableBtnLogin = true;

        public LoginViewModel()
        {
            LoginCommand = new ConnectionViewModel.RelayCommand(_ => Login());
        }

        public ICommand LoginCommand { get; }

        public bool IsEnableBtnLogin
        {
            get => _isEnableBtnLogin;
            set
            {
                _isEnableBtnLogin = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsEnableBtnLogin"));
            }
        }

        /// <summary>
        /// The browser hides the dialog while it is open; when the sign-in does not complete, the
        /// dialog comes back for another try, unless a FailedClosedDialog took its place (showing
        /// this dialog closes that one).
        /// </summary>
        private void Login()
        {
            IsEnableBtnLogin = false;
            if (!ViewProcessor.connectionViewModel.Authenticate() && ViewProcessor.failedClosedDialog?.IsVisible != true)
            {
                ViewProcessor.DialogIsOpen.Show();
            }
            IsEnableBtnLogin = true;
        }
    }
}
