using System;
using System.ComponentModel;
using System.Windows;
using MelteRex.UI.Section;

namespace ObdeVio.UI
{
    /// <summary>
    /// The main window after sign-in: a tab for each section, shown in one frame. ViewProcessor makes
    /// one per session and closes it at sign-out.
    /// </summary>
    public partial class HomePage : Window
    {
        private readonly ApplicationSection _applicationSection = new ApplicationSection();
        private readonly DeviceHealthSection _deviceHealthSection = new DeviceHealthSection();
        private readonly UserSection _userSection = new UserSection();
        private readonly DiagnosticsSection _diagnosticsSection = new DiagnosticsSection();
        private bool _isClosing;

        public HomePage()
        {
            InitializeComponent();
            GotoApplicationPage();
        }

        public void GotoApplicationPage()
        {
            SectionFrame.Navigate(_applicationSection);
        }

        /// <summary>
        /// Closes the window for good; the user's close only hides it, since the dialogs show this
        /// same instance again.
        /// </summary>
        public new void Close()
        {
            _isClosing = true;
            base.Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_isClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            _applicationSection.Dispose();
            base.OnClosed(e);
        }

        private void BtnApplicationTab_Click(object sender, RoutedEventArgs e)
        {
            GotoApplicationPage();
        }

        private void BtnDeviceHealthTab_Click(object sender, RoutedEventArgs e)
        {
            SectionFrame.Navigate(_deviceHealthSection);
        }

        private void BtnUserTab_Click(object sender, RoutedEventArgs e)
        {
            SectionFrame.Navigate(_userSection);
        }

        private void BtnDiagnosticsTab_Click(object sender, RoutedEventArgs e)
        {
            SectionFrame.Navigate(_diagnosticsSection);
        }
    }
}
