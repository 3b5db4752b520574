using System.Windows.Controls;

namespace MelteRex.UI.Section
{
    /// <summary>
    /// Interaction logic for UserSection.xaml: the signed-in user, re-authentication and sign-out.
    /// </summary>
    public partial class UserSection : Page
    {
        public UserSection()
        {
            InitializeComponent();
            DataContext = ObdeVio.UI.ViewProcessor.connectionViewModel;
        }
    }
}
