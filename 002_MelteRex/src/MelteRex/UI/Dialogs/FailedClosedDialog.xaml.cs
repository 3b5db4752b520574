/*
 * Notification window listing error messages, placed at the bottom right of the primary screen
 * just above the taskbar. It closes itself when the reauthenticate command's executable state
 * changes, when the shared open dialog becomes visible, or on any of its buttons. The shared
 * dialog's visibility is watched only after this window is shown, and OnClosed removes each
 * subscription to shared static objects so a closed window is neither kept alive nor called.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ObdeVio.UI;
using MelteRex.ViewModel;

namespace MelteRex.UI.Dialogs
{
    /// <summary>
    /// Interaction logic for FailedClosedDialog.xaml
    /// </summary>
    public partial class FailedClosedDialog : Window
    {
        /// <summary>
        /// Holds the message list shown by the view; when no argument is given, null is passed
        /// straight through.
        /// </summary>
        FailedClosedDialogViewModel FailedClosedDialogViewModel = new FailedClosedDialogViewModel();
        public FailedClosedDialog(List<string> listMessageError = null)
        {
            InitializeComponent();
            FailedClosedDialogViewModel.ListMessageError = listMessageError;
            DataContext = FailedClosedDialogViewModel;
            ViewProcessor.DialogIsOpenChange += ViewProcessor_DialogIsOpenChange;
            ObdeVio.UI.ViewProcessor.connectionViewModel.ReAuthenticateCommand.CanExecuteChanged += CmdBinding_CanExecuteChanged;
            // Keeps a 10 unit gap from the taskbar edges: a screen width of 1920, taskbar width 0
            // and Width 400 give Left = 1920 - 0 - 400 - 10 = 1510.
            Left = System.Windows.SystemParameters.PrimaryScreenWidth - WindowsScale.GetTaskBarWidth() - Width - 10;
            Top = System.Windows.SystemParameters.PrimaryScreenHeight - WindowsScale.GetTaskBarHeight() - Height - 10;
        }

        /// <summary>
        /// Auto close if has request authentication trigger
        /// </summary>
        private void CmdBinding_CanExecuteChanged(object sender, EventArgs e)
        {
            // Closes only once shown, so a change raised before the window appears leaves it
            // alone.
            if (IsVisible)
            {
                this.Close();
            }
        }
        private void ViewProcessor_DialogIsOpenChange(object sender, EventArgs e)
        {
            if (ViewProcessor.DialogIsOpen.IsVisible && this.IsVisible)
            {
                // Unhooked before closing so a later visibility change of the shared dialog does
                // not reach this window.
                ViewProcessor.DialogIsOpen.IsVisibleChanged -= DialogIsOpen_IsVisibleChanged;
                this.Close();
            }
        }
        private void DialogIsOpen_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (ViewProcessor.DialogIsOpen.IsVisible)
            {
                ViewProcessor.DialogIsOpen.IsVisibleChanged -= DialogIsOpen_IsVisibleChanged;
                this.Close();
            }
        }
        private void BtnDismiss_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                // Hooked only once this window is visible, so a window that was never shown does
                // not react to the shared dialog.
                ViewProcessor.DialogIsOpen.IsVisibleChanged += DialogIsOpen_IsVisibleChanged;
            }
        }
        private void main_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Uses ActualHeight so the bottom edge stays above the taskbar after content changes
            // the window's height; Left is not recomputed here.
            this.Top = System.Windows.SystemParameters.PrimaryScreenHeight - WindowsScale.GetTaskBarHeight() - this.ActualHeight - 10;
        }

        private void BtnReauthenticate_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            ViewProcessor.DialogIsOpenChange -= ViewProcessor_DialogIsOpenChange;
            ViewProcessor.DialogIsOpen.IsVisibleChanged -= DialogIsOpen_IsVisibleChanged;
            ObdeVio.UI.ViewProcessor.connectionViewModel.ReAuthenticateCommand.CanExecuteChanged -= CmdBinding_CanExecuteChanged;
            base.OnClosed(e);
        }
    }
}
