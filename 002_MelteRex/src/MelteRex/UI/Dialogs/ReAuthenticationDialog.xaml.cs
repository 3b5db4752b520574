using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using ObdeVio.UI;
using ObdeVio.ViewModels;
using MelteRex.ViewModel;

namespace MelteRex.UI.Dialogs
{
    /// <summary>
    /// Interaction logic for ReAuthenticationDialog.xaml
    /// </summary>
    public partial class ReAuthenticationDialog : Window
    {
        /// <summary>
        /// Topmost notification asking the user to re-authenticate; it closes on its own when
        /// authentication succeeds.
        /// </summary>
        public ReAuthenticationDialog()
        {
            InitializeComponent();
            Left = SystemParameters.PrimaryScreenWidth - WindowsScale.GetTaskBarWidth() - Width - 10;
            DataContext = ViewProcessor.connectionViewModel;
            Topmost = true;

            ObdeVio.UI.ViewProcessor.DialogIsOpen.Activated += DialogIsOpen_Activated;
            ObdeVio.UI.ViewProcessor.DialogIsOpenChange += ViewProcessor_DialogIsOpenChange;
            WebViewWindow.AuthenticationSuccessHandler += BrowserWindow_ResponseAuthenticate;
        }

        private void DialogIsOpen_Activated(object? sender, EventArgs e)
        {
            HandleClose();
            Close();
            ObdeVio.UI.ViewProcessor.DialogIsOpen.Activated -= DialogIsOpen_Activated;
        }

        private void ViewProcessor_DialogIsOpenChange(object? sender, EventArgs e)
        {
            ObdeVio.UI.ViewProcessor.DialogIsOpen.Activated -= DialogIsOpen_Activated;
            ObdeVio.UI.ViewProcessor.DialogIsOpen.Activated += DialogIsOpen_Activated;
        }

        private void CloseCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            HandleClose();
            Close();
        }

        private void main_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Top = SystemParameters.PrimaryScreenHeight - WindowsScale.GetTaskBarHeight() - ActualHeight - 10;
        }

        private void BrowserWindow_ResponseAuthenticate(object? sender, string e)
        {
            // The success event may arrive off the UI thread, so Close is marshalled through the
            // Dispatcher.
            Dispatcher.BeginInvoke(() =>
            {
                Close();
            });
        }

        private void OnDismissButtonClick(object sender, RoutedEventArgs e)
        {
            HandleClose();
            Close();
        }

        /// <summary>
        /// Static events would otherwise keep this window alive and keep calling into it after
        /// closing.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            ObdeVio.UI.ViewProcessor.DialogIsOpen.Activated -= DialogIsOpen_Activated;
            WebViewWindow.AuthenticationSuccessHandler -= BrowserWindow_ResponseAuthenticate;
            ObdeVio.UI.ViewProcessor.DialogIsOpenChange -= ViewProcessor_DialogIsOpenChange;
        }

        /// <summary>
        /// Closing is always cancelled and the window only hidden, so Close never really closes it
        /// and Window_Closed does not run from these Close calls. A hidden dialog is never shown
        /// again (ViewProcessor makes a new one), so its static handlers are detached here.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            Visibility = Visibility.Hidden;
            e.Cancel = true;
            Window_Closed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Ensures the user can't get trapped in a re-authenticate dialog loop by disabling
        /// application access when re-authentication is pending without a timeout and MPA is not enabled.
        /// </summary>
        private void HandleClose()
        {
            // DataContext is assumed to be the ConnectionViewModel set in the constructor; any
            // other value throws on the cast.
            ConnectionViewModel connectionViewModel = (ConnectionViewModel)DataContext;
            // All three must hold: the reauthenticate state, a timeout of exactly 0, and MPA
            // disabled.
            if (connectionViewModel.AuthenticationData.mpa_state_info.mpa_state == "MPA REAUTHENTICATE" &&
                connectionViewModel.AuthenticationData.mpa_state_info.mpa_timeout == 0 &&
                !connectionViewModel.AuthenticationData.mpa_state_info.mpa_enable)
            {

                ApplicationSectionViewModel? appSelectionViewModel = ViewProcessor.appSelectionViewModel;
                if (appSelectionViewModel != null)
                {
                    // CanExecute is checked so the command is skipped when access is already
                    // disabled or otherwise unavailable.
                    if (appSelectionViewModel.DisableApplicationAccessCommand.CanExecute(null))
                    {
                        appSelectionViewModel.DisableApplicationAccessCommand.Execute(null);
                    }
                }
            }
        }
    }
}
