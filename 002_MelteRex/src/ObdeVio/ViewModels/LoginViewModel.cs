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
        /// Raised once the sign-in token has gone to the service.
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
        /// dialog comes back for another try.
        /// </summary>
        private void Login()
        {
            IsEnableBtnLogin = false;
            if (ViewProcessor.connectionViewModel.Authenticate())
            {
                RequestClose?.Invoke(this, EventArgs.Empty);
                return;
            }
            ViewProcessor.DialogIsOpen.Show();
            IsEnableBtnLogin = true;
        }
    }
}
