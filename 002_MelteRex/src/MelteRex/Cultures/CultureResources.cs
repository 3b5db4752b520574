using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using MelteRex.Properties.Languages;

namespace MelteRex.Cultures
{
    /// <summary>
    /// The languages the UI ships and the switch between them. Resource\Language.xaml holds an
    /// ObjectDataProvider "Resources" over GetResourceInstance, so XAML texts bind to the resource
    /// keys and follow a change of culture.
    /// </summary>
    public class CultureResources
    {
        public static List<CultureInfo> SupportedCultures { get; } = new List<CultureInfo>
        {
            new CultureInfo("en-US"),
            new CultureInfo("sv-SE")
        };

        public Resources GetResourceInstance()
        {
            return new Resources();
        }

        /// <summary>
        /// Sets the language of the resource texts and refreshes the bound texts. A null culture
        /// (the device language is not supported) leaves the texts to the UI culture, which falls
        /// back to the neutral resources.
        /// </summary>
        public static void ChangeCulture(CultureInfo culture)
        {
            Resources.Culture = culture;
            if (culture != null)
            {
                Thread.CurrentThread.CurrentUICulture = culture;
                CultureInfo.DefaultThreadCurrentUICulture = culture;
            }
            (Application.Current?.TryFindResource("Resources") as ObjectDataProvider)?.Refresh();
        }
    }
}
