/*
 * Shows a small connection panel bound to the shared connectionViewModel and registers it as
 * ViewProcessor.DialogIsOpen. The panel sits at the bottom-right corner, just above the taskbar.
 * The close and open-home buttons hide the window instead of closing it and clear
 * ViewProcessor.ShouldOpenDialog. A dropdown, MenuDialog, opens with the More button and hides on
 * most other actions. An application-list popup from the window resources gets a new view model
 * each time it expands. When it asks to close, both the popup and this dialog are hidden. OnClosed
 * disposes both menus.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

using MelteRex;
using MelteRex.UI;
using MelteRex.UI.Dialogs;
using MelteRex.ViewModel;

namespace ObdeVio.UI.Dialogs;

/// <summary>
/// Interaction logic for ConnectionDialog.xaml
/// </summary>
#pragma warning disable CA1001 // Types that own disposable fields should be disposable
public partial class ConnectionDialog : Window
#pragma warning restore CA1001
{
    protected override void OnClosed(EventArgs e)
    {
        // The list is disposed only when the resource is a Popup whose child is a
        // MenuListApplication.
        MenuListApplication menulist = FindResource("MenuListApplication") is
        Popup popup ? popup.Child as MenuListApplication : null;
        if (menulist != null)
        {
            menulist.Dispose();
        }

        MenuDialog.Dispose();
        base.OnClosed(e);
        // DataContext is cleared after base.OnClosed, so the closed window no longer binds to the
        // shared view model.
        DataContext = null;
    }

    public ConnectionDialog()
    {
        InitializeComponent();
        // With a 1920-wide screen, a taskbar width of 0 and a Width of 360, Left is 1920 - 0 - 360
        // - 10 = 1550.
        Left = SystemParameters.PrimaryScreenWidth - WindowsScale.GetTaskBarWidth() - Width - 10;
        MenuDialog.Visibility = Visibility.Hidden;
        ViewProcessor.DialogIsOpen = this;
        DataContext = ViewProcessor.connectionViewModel;
    }

    private void BtnMore_Click(object sender, RoutedEventArgs e)
    {
        MenuDialog.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// Hiding keeps this instance alive for reuse, and ShouldOpenDialog is set to false.
    /// </summary>
    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        MenuDialog.Visibility = Visibility.Hidden;
        ViewProcessor.ShouldOpenDialog = false;
        this.Hide();
    }

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        MenuDialog.Visibility = Visibility.Hidden;
    }

    private void BtnOpenSytevik_Click(object sender, RoutedEventArgs e)
    {
        MenuDialog.Visibility = Visibility.Hidden;
        // A minimized home page is restored first, so Show brings it up at normal size.
        if (ViewProcessor.homePage.WindowState == WindowState.Minimized)
        {
            ViewProcessor.homePage.WindowState = WindowState.Normal;
        }

        ViewProcessor.homePage.Show();
        ViewProcessor.ShouldOpenDialog = false;
        this.Hide();
    }

    private void Main_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The height follows the content height plus 30. Top is then computed from Height, which
        // keeps the bottom edge 10 above the taskbar; for example, 1080 - 40 - 400 - 10 = 630.
        window.Height = Main.ActualHeight + 30;
        this.Top = SystemParameters.PrimaryScreenHeight - WindowsScale.GetTaskBarHeight() - Height - 10;
        MenuDialog.Visibility = Visibility.Hidden;

    }

    private void BtnExpandMenuListApp_Click(object sender, RoutedEventArgs e)
    {
        // Only a Button sender opens the popup, and that button becomes the popup's placement
        // target.
        if (sender is Button button)
        {
            Popup popup = FindResource("MenuListApplication") as Popup;
            MenuListApplication menulist = popup.Child as MenuListApplication;
            // Removing before adding keeps one subscription however often the list is expanded.
            menulist.ClosePopupRequested -= Menulist_ClosePopupRequested;
            menulist.ClosePopupRequested += Menulist_ClosePopupRequested;
            // Each expansion gets a new view model, so the list is rebuilt every time it opens.
            menulist.DataContext = new MenuListApplicationViewModel();
            popup.PlacementTarget = button;
            popup.IsOpen = true;
        }
    }

    private void Menulist_ClosePopupRequested(object sender, EventArgs e)
    {
        Popup popup = FindResource("MenuListApplication") as Popup;
        popup.IsOpen = false;
        this.Hide();
    }

    private void BtnDisableApplicationAccess_Click(object sender, RoutedEventArgs e)
    {
        // Passes a null parameter to the shared application-access command; the enable handler
        // below does the same.
        ViewProcessor.appSelectionViewModel.DisableApplicationAccessCommand.Execute(null);
    }

    private void BtnEnableApplicationAccess_Click(object sender, RoutedEventArgs e)
    {
        ViewProcessor.appSelectionViewModel.EnableApplicationAccessCommand.Execute(null);
    }
}
