/*
 * Decides whether the green status icon shows, from five bound values: tunnel state, internet
 * flag, captive-portal flag, registration text and a further boolean. The checks run in a fixed
 * order, and the first one that hides the icon wins. It becomes visible only once registration
 * reads "Registered" and the tunnel is Connected, or Disconnected with values[4] true.
 */
using MelteRex.Helpers;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace MelteRex.ValueConverter
{
    public class ConvertToIconMultiGreen : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The binding must supply at least five values; any unset value hides the icon.
            if (values.Any(x => x == DependencyProperty.UnsetValue))
                return Visibility.Collapsed;

            //values[2] ==> IsCaptivePortal
            if (values[2] != null && (bool)values[2])
                return Visibility.Collapsed;

            //values[1] ==> IsInternetConnected
            if (values[1] != null && !(bool)values[1])
                return Visibility.Collapsed;

            //values[3] ==> Registration
            if (values[3] == null || (values[3].ToString() == "Registering") || (values[3].ToString() == "AccessForbidden"))
            {
                return Visibility.Collapsed;
            }

            // values[3] is known to be non-null here because the null case returned above.
            if (values[0] != null && values[4] != null && values[3].ToString().Equals("Registered"))
            {
                //values[0] ==> TunnelStatus State
                if (values[0].ToString() == ObdeVio.Common.StatusEnum.TunnelStatus.Connected.ToString() || (values[0].ToString() == ObdeVio.Common.StatusEnum.TunnelStatus.Disconnected.ToString() && ((bool)values[4]) == true))
                    return Visibility.Visible;
            }

            // Every other combination, such as Registered with a Paused tunnel, stays hidden.
            return Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
