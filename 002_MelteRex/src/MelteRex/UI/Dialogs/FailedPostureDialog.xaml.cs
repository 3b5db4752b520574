/*
 * Shows a window at the bottom right of the primary screen that closes, or restores the home page
 * and opens its device health tab. While open it subscribes to ViewProcessor's
 * DialogIsOpen.Activated event, which closes it if visible, and to DialogIsOpenChange, which
 * re-subscribes that handler. Both subscriptions are removed in Window_Closed.
 */
using System;
using System.Windows;

namespace MelteRex.UI.Dialogs
{
    /// <summary>
    /// Interaction logic for FailedPostureDialog.xaml
    /// </summary>
    public partial class FailedPostureDialog : Window
    {
        public FailedPostureDialog()
        {
            InitializeComponent();

            // Right edge sits 10 px left of the taskbar width, e.g. 1920 − 0 − 400 − 10 = 1510.
            Left = SystemParameters.PrimaryScreenWidth - WindowsScale.GetTaskBarWidth() - Width - 10;

            ObdeVio.UI.ViewProcessor.DialogIsOpen.Activated += DialogIsOpen_Activated;
            ObdeVio.UI.ViewProcessor.DialogIsOpenChange += ViewProcessor_DialogIsOpenChange;
        }

        private void DialogIsOpen_Activated(object? sender, EventArgs e)
        {
            if (IsVisible)
            {
                Close();
            }
        }

        /// <summary>
        /// Removing before adding leaves exactly one Activated subscription on the current
        /// DialogIsOpen, so repeated change events never stack handlers.
        /// </summary>
        private void ViewProcessor_DialogIsOpenChange(object? sender, EventArgs e)
        {
            ObdeVio.UI.ViewProcessor.DialogIsOpen.Activated -= DialogIsOpen_Activated;
            ObdeVio.UI.ViewProcessor.DialogIsOpen.Activated += DialogIsOpen_Activated;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            ObdeVio.UI.ViewProcessor.DialogIsOpen.Activated -= DialogIsOpen_Activated;
            ObdeVio.UI.ViewProcessor.DialogIsOpenChange -= ViewProcessor_DialogIsOpenChange;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void main_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Runs on resize because ActualHeight is only known after layout, keeping the bottom
            // edge 10 px above the taskbar height.
            Top = SystemParameters.PrimaryScreenHeight - WindowsScale.GetTaskBarHeight() - ActualHeight - 10;
        }


        private void BtnViewDeviceHealth_Click(object sender, RoutedEventArgs e)
        {
            // Restores a minimized home page before the device health tab button is invoked below.
            if (ObdeVio.UI.ViewProcessor.homePage.WindowState == WindowState.Minimized)
            {
                ObdeVio.UI.ViewProcessor.homePage.WindowState = WindowState.Normal;
            }

            (new System.Windows.Automation.Peers.ButtonAutomationPeer(
              ObdeVio.UI.ViewProcessor.homePage.BtnDeviceHealthTab).GetPattern(System.Windows.Automation.Peers.PatternInterface.Invoke)
              as System.Windows.Automation.Provider.IInvokeProvider).Invoke();

            // With no owner, DialogIsOpen is shown minimized, the home page is shown, and
            // DialogIsOpen is hidden again, in that order.
            if (ObdeVio.UI.ViewProcessor.homePage.Owner == null)
            {
                ObdeVio.UI.ViewProcessor.DialogIsOpen.WindowState = WindowState.Minimized;
                ObdeVio.UI.ViewProcessor.DialogIsOpen.Show();
                ObdeVio.UI.ViewProcessor.homePage.Show();
                ObdeVio.UI.ViewProcessor.DialogIsOpen.Hide();
            }
            else
            {
                ObdeVio.UI.ViewProcessor.homePage.Show();
            }

            // Cleared before Close.
            ObdeVio.UI.ViewProcessor.ShouldOpenDialog = false;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
