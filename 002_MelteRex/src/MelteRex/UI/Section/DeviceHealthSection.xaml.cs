/*
 * Device health page whose bindings read from the shared connection view model, set as its data
 * context once the markup is loaded.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace MelteRex.UI.Section
{
    /// <summary>
    /// Interaction logic for DeviceHealthSection.xaml
    /// </summary>
    public partial class DeviceHealthSection : Page
    {
        public DeviceHealthSection()
        {
            InitializeComponent();
            DataContext = ObdeVio.UI.ViewProcessor.connectionViewModel;

        }
    }
}
