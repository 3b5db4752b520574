/*
 * Shows one application's menu section. The host assigns an AppData, the control passes it to its
 * view model, and on Loaded that view model becomes the DataContext. Clicking a menu item, or
 * disposing, raises ClosePopupRequested so the host can close the surrounding popup.
 */
using MelteRex.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;

namespace MelteRex.UI.Dialogs
{
    public partial class MenuApplicationSectionPopup : UserControl, IDisposable
    {
        public static readonly DependencyProperty MenuDataProperty = DependencyProperty.Register("MenuData", typeof(Models.AppData), typeof(MenuApplicationSectionPopup));
        public Models.AppData MenuData
        {
            get { return (Models.AppData)GetValue(MenuDataProperty); }
            // Only assignments through this CLR property reach the view model. Bindings and XAML
            // write through SetValue and skip this setter, which is why Loaded sends the value
            // again.
            set
            {
                SetValue(MenuDataProperty, value);
                viewModel?.UpdateData(value);
            }
        }
        private readonly MenuApplicationSectionViewModel viewModel;

        public event EventHandler ClosePopupRequested;

        public MenuApplicationSectionPopup()
        {
            InitializeComponent();
            // MenuData still holds its default here, null, because the registration gave no
            // default value. The real data arrives later through the setter or on Loaded.
            viewModel = new MenuApplicationSectionViewModel(this.MenuData);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
           viewModel?.UpdateData(this.MenuData);
           this.DataContext = viewModel;
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            ClosePopupRequested?.Invoke(this, EventArgs.Empty);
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
                // Notify host container to close the popup
                ClosePopupRequested?.Invoke(this, System.EventArgs.Empty);

                this.DataContext = null;
            }
        }

    }
}
