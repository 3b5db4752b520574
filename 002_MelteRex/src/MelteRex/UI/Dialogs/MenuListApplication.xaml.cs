/*
 * Lists applications as buttons and opens the shared sub-menu popup, the MenuSubPopup resource,
 * beside whichever button is clicked. Before the popup is shown, the clicked item's AppData may be
 * adjusted and is then handed to the popup's MenuApplicationSectionPopup, whose close requests
 * come back here to close the popup. Hovering an item or leaving the border also closes the
 * sub-menu. Show more brings up the home page's application view and asks the host to close this
 * list.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ObdeVio.UI;
using MelteRex.Helpers;
using MelteRex.Models;

namespace MelteRex.UI.Dialogs
{
    /// <summary>
    /// Interaction logic for MenuListApplication.xaml
    /// </summary>
    public partial class MenuListApplication : System.Windows.Controls.UserControl, IDisposable
    {

        public event EventHandler ClosePopupRequested;
        public MenuListApplication()
        {
            InitializeComponent();
        }

        private void Image_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            Trace.TraceInformation("Image loading error, use default logo");
            // A logo that fails to load is replaced with a generated one. If that also fails, the
            // failure is only traced.
            if (sender is System.Windows.Controls.Image image)
            {
                try
                {
                    image.Source = ImageHelper.CreateLogoImageSource("MS");
                }
                catch (Exception ex)
                {
                    Trace.TraceInformation($"CreateLogoImageSource fail. Exception: {ex.ToString()}");
                }
            }
        }

        private void BtnItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                Popup popup = (Popup)FindResource("MenuSubPopup");
                MenuApplicationSectionPopup menu = popup.Child as MenuApplicationSectionPopup;
                // The button's DataContext must be an AppData, or this cast throws.
                var data = (Models.AppData)button.DataContext;
                if (data.access_mode.Equals(Models.AccessModeType.network.ToString()))
                {
                    var networkAccess = data.application_access.network_access;
                    if (string.IsNullOrEmpty(networkAccess.launch_url))
                    {
                        // Example: access_mode "network" with an empty launch_url and
                        // initialization_mode "on_demand" becomes "always_on". Any other mode, or
                        // a non-empty URL, is left as is. The change is made on the item object
                        // itself, so it persists after the popup closes.
                        if (networkAccess.initialization_mode.Equals(InitializationModeType.on_demand.ToString()))
                        {
                            networkAccess.initialization_mode = InitializationModeType.always_on.ToString(); // No launch URL, always on initialization mode
                        }
                    }
                }
                menu.MenuData = data;
                // Removing before adding keeps one subscription across the opens of the shared popup.
                menu.ClosePopupRequested -= MenuPopup_ClosePopupRequested;
                menu.ClosePopupRequested += MenuPopup_ClosePopupRequested;
                // Anchors the one shared popup to the clicked button, so each click moves it to
                // the latest item.
                popup.PlacementTarget = button;
                popup.IsOpen = true;
            }
        }

        private void MenuPopup_ClosePopupRequested(object sender, EventArgs e)
        {
            ClosePopupSubMenu();
        }

        private void ClosePopupSubMenu()
        {
            Popup popup = (Popup)FindResource("MenuSubPopup");
            if (popup.IsOpen)
            {
                popup.IsOpen = false;
            }
        }
        private void BtnItem_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ClosePopupSubMenu();
        }

        private void BtnShowMore_Click(object sender, RoutedEventArgs e)
        {
            // A minimized home page is restored first, because Show alone does not change a
            // window's WindowState.
            if (ViewProcessor.homePage.WindowState == WindowState.Minimized)
            {
                ViewProcessor.homePage.WindowState = WindowState.Normal;
            }
            ViewProcessor.homePage.GotoApplicationPage();
            ViewProcessor.homePage.Show();
            ViewProcessor.ShouldOpenDialog = false;
            ClosePopupRequested?.Invoke(this, EventArgs.Empty);
        }

        private void Border_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ClosePopupSubMenu();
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
                // Disposing the child raises its ClosePopupRequested, which closes the popup if a
                // click has subscribed this list. IsOpen is then set to false directly, which
                // covers the case where no click ever happened.
                Popup popup = (Popup)FindResource("MenuSubPopup");
                (popup.Child as MenuApplicationSectionPopup).Dispose();
                popup.IsOpen = false;
                DataContext = null;
            }
        }
    }
}
