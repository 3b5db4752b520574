/*
 * Decides whether the red status icon shows, from the same five bound values as the green icon.
 * Problems are tested first: a captive portal, no internet or an "AccessForbidden" registration
 * each show it at once. A missing or "Registering" registration hides it. Once registered, the
 * icon shows for a Paused, Disabled or Failed tunnel, or for Disconnected when values[4] is false.
 */
using MelteRex.Helpers;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace MelteRex.ValueConverter
{
    public class ConvertToIconMultiRed : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Collapsed while any binding is still unset.
            if (values.Any(x => x == DependencyProperty.UnsetValue))
                return Visibility.Collapsed;

            //values[2] ==> IsCaptivePortal
            if (values[2] != null && (bool)values[2])
                return Visibility.Visible;

            //values[1] ==> IsInternetConnected
            if (values[1] != null && !(bool)values[1])
                return Visibility.Visible;

            //values[3] ==> Registration
            if (values[3] != null && (values[3].ToString() == "AccessForbidden"))
            {
                return Visibility.Visible;
            }

            // The forbidden check runs first, so this only handles the remaining null and
            // in-progress cases.
            if (values[3] == null || (values[3].ToString() == "Registering"))
            {
                return Visibility.Collapsed;
            }

            // values[3] cannot be null here because the previous check returned for it. A
            // Connected tunnel, or Disconnected with values[4] true, falls through to Collapsed.
            if (values[0] != null && values[4] != null && (values[3].ToString() == "Registered"))
            {
                //values[0] ==> TunnelStatus State
                if (values[0].ToString() == ObdeVio.Common.StatusEnum.TunnelStatus.Paused.ToString() || values[0].ToString() == ObdeVio.Common.StatusEnum.TunnelStatus.Disabled.ToString() || (values[0].ToString() == ObdeVio.Common.StatusEnum.TunnelStatus.Disconnected.ToString() && ((bool)values[4]) == false) || values[0].ToString() == ObdeVio.Common.StatusEnum.TunnelStatus.Failed.ToString())
                    return Visibility.Visible;

            }

            return Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
