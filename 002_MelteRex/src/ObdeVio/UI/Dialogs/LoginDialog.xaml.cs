/*
 * Shows the login window, bound to a LoginViewModel it creates. It registers as
 * ViewProcessor.DialogIsOpen, sits at the bottom-right corner above the taskbar and shows the
 * assembly version. The window closes when the view model raises RequestClose. While
 * ViewProcessor.browser is visible on activation, the login button stays disabled until that
 * browser closes. The close button only hides the window, and OnClosed removes the subscriptions
 * made here.
 */
using System;
using System.Reflection;
using System.Security.RightsManagement;
using System.Windows;
using System.Windows.Input;
using ObdeVio.ViewModels;
using MelteRex;
using MelteRex.UI;
using MelteRex.UI.Dialogs;


namespace ObdeVio.UI.Dialogs;

/// <summary>
/// Interaction logic for LoginDialog.xaml
/// </summary>
public partial class LoginDialog : Window
{
    #region Constructors

    /// <summary>
    /// Created with the dialog and owned by it for the dialog's whole life.
    /// </summary>
    private readonly LoginViewModel _viewModel = new();

    public LoginDialog()
    {
        InitializeComponent();
        ViewProcessor.DialogIsOpen = this;
        DataContext = _viewModel;
        // Places the window like the other dialogs: 10 from the right edge, short of any taskbar
        // width.
        Left = SystemParameters.PrimaryScreenWidth - WindowsScale.GetTaskBarWidth() - Width - 10;
        MenuDialog.Visibility = Visibility.Hidden;
        _viewModel.RequestClose += Handle_RequestClose;
        LoadVersion();
        Activated += LoginDialog_Activated;
        Deactivated += LoginDialog_Deactivated;
    }
    #endregion
    private void LoginDialog_Deactivated(object sender, EventArgs e)
    {
        MenuDialog.Visibility = Visibility.Hidden;
    }
    /// <summary>
    /// this close window of login when user login success
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Handle_RequestClose(object sender, EventArgs e)
    {
        // Invoke runs Close on the window's own thread, whichever thread raises RequestClose.
        Dispatcher.Invoke(() =>
        {
            Close();
        });
    }
    #region EventHandlers

    private void LoginDialog_Activated(object sender, EventArgs e)
    {
        // The check runs only when a browser exists and is visible; in that case login is blocked.
        if (ViewProcessor.browser != null)
        {
            if (ViewProcessor.browser.IsVisible)
            {
                _viewModel.IsEnableBtnLogin = false;
                // Removing before adding keeps one subscription across repeated activations.
                ViewProcessor.browser.Closed -= Browser_Closed;
                ViewProcessor.browser.Closed += Browser_Closed;
            }
        }
    }

    private void BtnMore_Click(object sender, RoutedEventArgs e)
    {
        MenuDialog.Visibility = Visibility.Visible;
    }

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        MenuDialog.Visibility = Visibility.Hidden;
    }
    private void Browser_Closed(object sender, EventArgs e)
    {
        // Login is enabled again. Removing the Activated handler means later activations no longer
        // disable the button, even if a browser is shown again.
        _viewModel.IsEnableBtnLogin = true;
        Activated -= LoginDialog_Activated;
    }

    private void LoadVersion()
    {
        Version versionNumber = Assembly.GetExecutingAssembly().GetName().Version;
        VersionLabel.Content = versionNumber.ToString();
    }
    #endregion

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        MenuDialog.Visibility = Visibility.Hidden;
        ViewProcessor.ShouldOpenDialog = false;
        this.Hide();
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        MenuDialog.Visibility = Visibility.Hidden;
        // Uses ActualHeight, so the bottom edge stays 10 above the taskbar after each resize.
        Top = SystemParameters.PrimaryScreenHeight - WindowsScale.GetTaskBarHeight() - ActualHeight - 10;
    }

    protected override void OnClosed(EventArgs e)
    {
        _viewModel.RequestClose -= Handle_RequestClose;
        if(ViewProcessor.browser is not null)
        {
            // Checked for null because the browser may never have been created.
            ViewProcessor.browser.Closed -= Browser_Closed;
        }
        MenuDialog.Dispose();
        base.OnClosed(e);
        DataContext = null;
    }
}
