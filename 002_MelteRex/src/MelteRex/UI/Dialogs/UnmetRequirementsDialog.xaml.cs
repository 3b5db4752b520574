/*
 * Lists the unmet posture checks of the given AppData as localized strings. Both close routes call
 * RaiseCanExecuteChanged(false) on the shared connection view model before closing.
 */
using System.Windows;
using System.Windows.Input;
using ObdeVio.UI;
using ObdeVio.ViewModels;
using MelteRex.Models;
using ObdeVio.Common;

namespace MelteRex.UI.Dialogs
{
    /// <summary>
    /// Interaction logic for UnmetRequirementsDialog.xaml
    /// </summary>
    public partial class UnmetRequirementsDialog : Window
    {
        public UnmetRequirementsDialog(AppData dataContext)
        {
            InitializeComponent();
            DataContext = dataContext;
            // The list is filled once here and does not follow later changes to postures.
            postureListBox.ItemsSource = Message.PostureCheckError.GetLocalizedStrings(dataContext.postures);
        }

        private void CloseCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            ViewProcessor.connectionViewModel.RaiseCanExecuteChanged(false);
            Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            ViewProcessor.connectionViewModel.RaiseCanExecuteChanged(false);
            Close();
        }
    }
}
