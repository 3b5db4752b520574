/*
 * Footer control bound to the shared connection view model that also shows the executing
 * assembly's version as Version.ToString formats it, for example 1.2.0.0.
 */
using System;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace MelteRex.UI
{
    /// <summary>
    /// Interaction logic for Footer.xaml
    /// </summary>
    public partial class Footer : UserControl
    {
        public Footer()
        {
            InitializeComponent();
            DataContext = ObdeVio.UI.ViewProcessor.connectionViewModel;
            LoadVersion();
        }

        private void LoadVersion()
        {
            // Reads the assembly containing this code, not the entry assembly.
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            VersionLabel.Content = version.ToString();
        }
    }
}
