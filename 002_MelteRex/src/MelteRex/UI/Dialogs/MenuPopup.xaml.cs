/*
 * Binds a menu to the shared connectionViewModel and hides itself whenever any of seven of its
 * commands raises CanExecuteChanged. Dispose removes those handlers and clears the DataContext.
 * Whenever visibility changes while the control's Visibility is Visible and the view model is
 * waiting on security, SecurityCommand runs.
 */
using ObdeVio.UI;
using System;
using System.Windows;
using System.Windows.Controls;

namespace MelteRex.UI.Dialogs
{
    /// <summary>
    /// Interaction logic for MenuPopup.xaml
    /// </summary>
    public partial class MenuPopup : UserControl, IDisposable
    {
        public MenuPopup()
        {
            InitializeComponent();

            DataContext = ViewProcessor.connectionViewModel;

            // These subscriptions keep this control reachable from the shared view model until
            // Dispose removes them. Every handler added here needs its matching removal there.
            ViewProcessor.connectionViewModel.PauseCommand.CanExecuteChanged += CmdBinding_CanExecuteChanged;
            ViewProcessor.connectionViewModel.ResumeCommand.CanExecuteChanged += CmdBinding_CanExecuteChanged;
            ViewProcessor.connectionViewModel.DisableCommand.CanExecuteChanged += CmdBinding_CanExecuteChanged;
            ViewProcessor.connectionViewModel.EnableCommand.CanExecuteChanged += CmdBinding_CanExecuteChanged;
            ViewProcessor.connectionViewModel.SignOutCommand.CanExecuteChanged += CmdBinding_CanExecuteChanged;
            ViewProcessor.connectionViewModel.SecurityCommand.CanExecuteChanged += CmdBinding_CanExecuteChanged;
            ViewProcessor.connectionViewModel.DiagnosticsCommand.CanExecuteChanged += CmdBinding_CanExecuteChanged;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ViewProcessor.connectionViewModel.PauseCommand.CanExecuteChanged -= CmdBinding_CanExecuteChanged;
                ViewProcessor.connectionViewModel.ResumeCommand.CanExecuteChanged -= CmdBinding_CanExecuteChanged;
                ViewProcessor.connectionViewModel.DisableCommand.CanExecuteChanged -= CmdBinding_CanExecuteChanged;
                ViewProcessor.connectionViewModel.EnableCommand.CanExecuteChanged -= CmdBinding_CanExecuteChanged;
                ViewProcessor.connectionViewModel.SignOutCommand.CanExecuteChanged -= CmdBinding_CanExecuteChanged;
                ViewProcessor.connectionViewModel.SecurityCommand.CanExecuteChanged -= CmdBinding_CanExecuteChanged;
                ViewProcessor.connectionViewModel.DiagnosticsCommand.CanExecuteChanged -= CmdBinding_CanExecuteChanged;
                DataContext = null;
            }
        }
        private void CmdBinding_CanExecuteChanged(object sender, EventArgs e)
        {
            // Hidden, not Collapsed, so the control keeps its layout space while out of view.
            Visibility = Visibility.Hidden;
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Tests the control's own Visibility, not the event's new IsVisible value. The command
            // therefore runs on any IsVisible change, including one caused by a parent, as long as
            // Visibility is Visible and WaitingOnSecurity is true.
            if (Visibility == Visibility.Visible && ViewProcessor.connectionViewModel.WaitingOnSecurity)
            {
                ViewProcessor.connectionViewModel.SecurityCommand.Execute(null);
            }
        }
    }
}
