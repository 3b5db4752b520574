/*
 * A WPF page that shows the applications of the shared view model at
 * ObdeVio.UI.ViewProcessor.appSelectionViewModel in both a grid and a list, and shows the search
 * box only while the scroll view can scroll and no search text is set. Each item can open a shared
 * "MenuPopup" resource or a dialog of unmet requirements. Dispose closes that popup and
 * unsubscribes from the view model.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MelteRex.Models;
using MelteRex.Helpers;
using MelteRex.UI.Dialogs;

namespace MelteRex.UI.Section
{
    public partial class ApplicationSection : Page, IDisposable
    {
        public ApplicationSection()
        {
            InitializeComponent();

            // GridApp and ListApp get the same ItemAppView instance, so both layouts present one
            // collection.
            DataContext = ObdeVio.UI.ViewProcessor.appSelectionViewModel;

            GridApp.ItemsSource = ObdeVio.UI.ViewProcessor.appSelectionViewModel.ItemAppView;
            ListApp.ItemsSource = ObdeVio.UI.ViewProcessor.appSelectionViewModel.ItemAppView;

            // The view model keeps a reference to this page through this handler until Dispose
            // removes it.
            ObdeVio.UI.ViewProcessor.appSelectionViewModel.ScrollViewChanged += AppSelectionViewModel_ScrollViewChanged;
        }

        /// <summary>
        /// Replaces an image that fails to load with a generated logo; an exception from that
        /// helper is only traced, so it does not leave the handler.
        /// </summary>
        private void Image_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            Trace.TraceInformation("Image loading error, use default logo");

            if (sender is Image img)
            {
                try
                {
                    img.Source = ImageHelper.CreateLogoImageSource("MS");
                }
                catch (Exception ex)
                {
                    Trace.TraceInformation($"CreateLogoImageSource fail. Exception: {ex.ToString()}");
                }
            }
        }


        private void AppSelectionViewModel_ScrollViewChanged(object sender, EventArgs e)
        {
            UpdateSearchGridVisibility();
        }

        private void ConnectionViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateSearchGridVisibility();
        }

        /// <summary>
        /// A resize can change ScrollableHeight, so visibility is recomputed.
        /// </summary>
        private void Page_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateSearchGridVisibility();
        }

        /// <summary>
        /// Does nothing while search text is present, so the box stays shown during a search.
        /// Otherwise ScrollableHeight 0 collapses it and, for example, 120 shows it;
        /// Dispatcher.Invoke runs the check on the UI thread.
        /// </summary>
        private void UpdateSearchGridVisibility()
        {
            if (string.IsNullOrEmpty(ObdeVio.UI.ViewProcessor.appSelectionViewModel.TextSearch))
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    // Hide SearchBox if components do not have ScrollBar.
                    SearchGrid.Visibility = ScrollView.ScrollableHeight == 0 ? Visibility.Collapsed : Visibility.Visible;
                }));
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing false nothing is released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Close 'MenuApplicationSectionPopup'.
                MenuPopup_ClosePopupRequested(null, EventArgs.Empty);
                // Remove 'AppSelectionViewModel.ScrollViewChanged' event handler.
                ObdeVio.UI.ViewProcessor.appSelectionViewModel.ScrollViewChanged -= AppSelectionViewModel_ScrollViewChanged;

                DataContext = null;
            }
        }

        private void BtnMore_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                var popup = FindResource("MenuPopup") as System.Windows.Controls.Primitives.Popup;
                var menu = popup.Child as MenuApplicationSectionPopup;

                // The button's DataContext must be an AppData; the cast throws otherwise.
                menu.MenuData = (AppData)button.DataContext;

                // Removing before adding keeps one subscription across the opens of the shared popup.
                menu.ClosePopupRequested -= this.MenuPopup_ClosePopupRequested;
                menu.ClosePopupRequested += this.MenuPopup_ClosePopupRequested;

                // Anchors the single shared popup to whichever item button was clicked.
                popup.PlacementTarget = button;
                popup.IsOpen = true;
            }
        }

        /// <summary>
        /// Also called from Dispose with a null sender.
        /// </summary>
        private void MenuPopup_ClosePopupRequested(object sender, EventArgs e)
        {
            var popup = FindResource("MenuPopup") as System.Windows.Controls.Primitives.Popup;
            popup.IsOpen = false;
        }

        private void BtnUnmetClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                var dlg = new UnmetRequirementsDialog((AppData)button.DataContext);
                // ShowDialog is modal and returns only once the dialog closes.
                dlg.ShowDialog();
            }
        }
    }
}
