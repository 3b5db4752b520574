/*
 * Builds the "show more" label for the app menu by counting apps that are both connected and
 * applicable. It reports how many of them go beyond five. With five or fewer, or with no usable
 * collection, it returns an empty string.
 */
using MelteRex.Properties.Languages;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using MelteRex.Models;

namespace MelteRex.ValueConverter.MenuListApplicationConverter
{
    public class ConvertToTextShowMoreApp : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)

        {
            if (value == DependencyProperty.UnsetValue)
                return string.Empty;

            Collection<AppData> apps = value as Collection<AppData>;
            if (apps != null && apps.Count > 0)
            {
                // An app without appFlowInfo counts as not connected, because the null-conditional
                // yields null and null never equals FlowState.connected.
                int numberOfConnectedApps = apps.OfType<AppData>().ToList().FindAll(x => x.appFlowInfo?.FlowState == FlowState.connected && x.IsApplicable).Count;
                if (numberOfConnectedApps > 5)
                {
                    // Example: 8 connected, applicable apps fill the format placeholder with 3.
                    return string.Format(Resources.MenuListApplication_ShowMore, numberOfConnectedApps - 5);
                }

            }
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
