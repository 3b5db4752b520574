/*
 * Shows a prompt for a SecurityEvent. Its text and label come from SecurityDialogLoader, and its
 * actions from a SecurityViewModel. The owner is the home page when that page is loaded, visible
 * and active; otherwise it is ViewProcessor.DialogIsOpen. The dialog brings itself to the front
 * whenever the home page or DialogIsOpen is activated, and OnClosed removes those handlers. It
 * closes on the view model's RequestClose or the close command, and Enter runs EventTunnelCommand.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

using static ObdeVio.Common.Message;
using static ObdeVio.Common.StatusEnum;
using MelteRex.UI.Dialogs;
using MelteRex.ViewModel;

namespace ObdeVio.UI.Dialogs;

/// <summary>
/// Interaction logic for SecurityDialog.xaml
/// </summary>
public partial class SecurityDialog : Window
{
    #region Attributes

    readonly SecurityViewModel _viewModel;

    public SecurityDialog(SecurityEvent tunnelEvent)
    {
        InitializeComponent();
        TbContent.Text = SecurityDialogLoader.GetTbContent(tunnelEvent);
        LbEventTunnel.Content = SecurityDialogLoader.GetLbAccept(tunnelEvent);
        // All four conditions must hold; a page that is loaded but hidden or inactive is not used
        // as the owner.
        if (ViewProcessor.homePage != null && ViewProcessor.homePage.IsLoaded && ViewProcessor.homePage.IsVisible && ViewProcessor.homePage.IsActive)
        {
            Owner = ViewProcessor.homePage;
        }
        else
        {
            // A dialog made hidden (and never shown) has no window handle yet, and only a window
            // with one can be an owner.
            new WindowInteropHelper(ViewProcessor.DialogIsOpen).EnsureHandle();
            Owner = ViewProcessor.DialogIsOpen;
        }
        if (ViewProcessor.homePage != null)
        {
            // Subscribes even when the home page is not the owner, so activating it still raises
            // this dialog.
            ViewProcessor.homePage.Activated += HomePage_Activated;
        }

        // DialogIsOpen is used without a null check here, so it must be set before this dialog is
        // built.
        ViewProcessor.DialogIsOpen.Activated += DialogIsOpen_Activated;

        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        _viewModel = new SecurityViewModel(tunnelEvent);
        DataContext = _viewModel;
        _viewModel.RequestClose += (_, _) =>
        {
            // Invoke runs Close on the dialog's own thread, whichever thread raises RequestClose.
            Dispatcher.Invoke(() =>
            {
                Close();
            });
        };
    }
    #endregion

    private void DialogIsOpen_Activated(object sender, EventArgs e)
    {
        this.Activate();
    }
    private void HomePage_Activated(object sender, EventArgs e)
    {
        this.Activate();
    }

    #region EventHandlers
    private void CloseCommandHandler(object sender, ExecutedRoutedEventArgs e)
    {
        // The connection view model's RaiseCanExecuteChanged(false) is called before the window
        // closes.
        ViewProcessor.connectionViewModel.RaiseCanExecuteChanged(false);
        Close();
    }
    #endregion
    #region Eventhandlers

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.Return)) return;
        // Marking the key handled keeps Enter from reaching other handlers; the dialog itself is
        // passed as the command parameter.
        e.Handled = true;
        _viewModel.EventTunnelCommand.Execute(this);
    }
    #endregion

    protected override void OnClosed(EventArgs e)
    {
        // DialogIsOpen is read again at close time, and the handler is removed from whatever
        // window it holds now.
        ViewProcessor.DialogIsOpen.Activated -= DialogIsOpen_Activated;
        if (ViewProcessor.homePage != null)
        {
            ViewProcessor.homePage.Activated -= HomePage_Activated;
        }
        base.OnClosed(e);
        // The view model is notified only after the base close has run.
        _viewModel.HandleViewClosed();
    }
}
