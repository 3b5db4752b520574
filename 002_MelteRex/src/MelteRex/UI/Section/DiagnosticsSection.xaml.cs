using System.Windows.Controls;
using ObdeVio.ViewModel;

namespace MelteRex.UI.Section
{
    /// <summary>
    /// Interaction logic for DiagnosticsSection.xaml: the service's detailed logging switch and the
    /// log bundle.
    /// </summary>
    public partial class DiagnosticsSection : Page
    {
        public DiagnosticsSection()
        {
            InitializeComponent();
            DataContext = new DiagnosticsViewModel();
        }
    }
}
