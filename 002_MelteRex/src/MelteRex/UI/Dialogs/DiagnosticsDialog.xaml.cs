/*
 * Diagnostics window that uses its own view model as binding source and starts that model's
 * download as soon as it is built. It brings itself to the front when the download response
 * arrives or when the shared open dialog is activated. The close command resets the shared
 * connection view model's command state before closing, and the shared dialog subscription is
 * removed once the window has closed.
 */
using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelteRex.ViewModel;
using ObdeVio.UI;
using ObdeVio.ViewModel;

namespace MelteRex.UI.Dialogs
{
    /// <summary>
    /// Interaction logic for DiagnosticsDialog.xaml
    /// </summary>
    public partial class DiagnosticsDialog : Window
    {
        private readonly DiagnosticsViewModel diagnosticsViewModel = new DiagnosticsViewModel();
        public DiagnosticsDialog()
        {
            InitializeComponent();
            DataContext = diagnosticsViewModel;
            // Subscribed before the download starts, so a response raised during Execute still
            // reaches the handler.
            diagnosticsViewModel.EventDownloadDiagnosticsResponse += DiagnosticsViewModel_EventDownloadDiagnosticsResponse;
            ObdeVio.UI.ViewProcessor.DialogIsOpen.Activated += DialogIsOpen_Activated;
            diagnosticsViewModel.DownloadCommand.Execute(this);
        }
        private void DiagnosticsViewModel_EventDownloadDiagnosticsResponse(object sender, EventArgs e)
        {
            // The response may come from a non-UI thread, so Activate is marshalled through the
            // window's dispatcher.
            Dispatcher.Invoke(() =>
            {
                Activate();
            });
        }

        private void DialogIsOpen_Activated(object sender, EventArgs e)
        {
            Activate();
        }

        private void CloseCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            ObdeVio.UI.ViewProcessor.connectionViewModel.RaiseCanExecuteChanged(false);
            this.Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // The shared dialog is static, so without this unhook it would keep referencing this
            // closed window and keep calling Activate on it.
            ObdeVio.UI.ViewProcessor.DialogIsOpen.Activated -= DialogIsOpen_Activated;
        }
    }
}
