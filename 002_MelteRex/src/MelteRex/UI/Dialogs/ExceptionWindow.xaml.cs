/*
 * Error window that shows a title, a message and exception text, using itself as its binding
 * source. Both close paths first reset the shared connection view model's command state, then
 * close.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelteRex.UI.Dialogs
{
    /// <summary>
    /// Interaction logic for ExceptionWindow.xaml
    /// </summary>
    public partial class ExceptionWindow : Window 
    {
        private string dialogTitle;
        public string DialogTitle
        { 
            get => dialogTitle; 
            set => dialogTitle = value; 
        }
        private string dialogMessage;
        public string DialogMessage
        {
            get => dialogMessage;
            set => dialogMessage = value;
        }
        private string exceptionMessage;
        public string ExceptionMessage
        {
            get => exceptionMessage;
            set => exceptionMessage = value;
        }
        public ExceptionWindow(string title, string message, string exception)
        {
            // Fields are filled before InitializeComponent and DataContext so bindings read real
            // values on first evaluation; the properties raise no change notification, so
            // assigning them later does not refresh the view.
            this.dialogTitle = title;
            this.dialogMessage = message;
            this.exceptionMessage = exception;
            InitializeComponent();
            this.DataContext = this;
        }

        /// <summary>
        /// Does the same two steps as the close button; keep both handlers in step when changing
        /// either.
        /// </summary>
        private void CloseCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            ObdeVio.UI.ViewProcessor.connectionViewModel.RaiseCanExecuteChanged(false);
            this.Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            ObdeVio.UI.ViewProcessor.connectionViewModel.RaiseCanExecuteChanged(false);
            this.Close();
        }
    }
}
