/*
 * Shows an element only when the tunnel is fully up: no captive portal, internet reachable,
 * registration "Registered" and tunnel state Connected. If any of the four bound values is unset,
 * or any earlier check fails, the element collapses. Unlike the icon converters it reads no fifth
 * value, and an "AccessForbidden" registration simply fails the "Registered" test.
 */
using ObdeVio.Common;
using MelteRex.Helpers;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace MelteRex.ValueConverter
{
    public class ConvertToNetworkData : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Collapsed while any binding is still unset.
            if (values.Any(x => x == DependencyProperty.UnsetValue))
                return Visibility.Collapsed;

            //values[2] ==> IsCaptivePortal
            if (values[2] != null && (bool)values[2])
                return Visibility.Collapsed;

            //values[1] ==> IsInternetConnected
            if (values[1] != null && !(bool)values[1])
                return Visibility.Collapsed;

            //values[3] ==> Registration
            if (values[3] == null || (values[3].ToString() == "Registering"))
            {
                return Visibility.Collapsed;
            }
 
           // values[3] is non-null here because the check above returned on null.
           if (values[0] != null && values[3].ToString().Equals("Registered"))
            {
                //values[0] ==> TunnelStatus State
                if (values[0].ToString() == ObdeVio.Common.StatusEnum.TunnelStatus.Connected.ToString())
                    return Visibility.Visible;
            }

            // Registered with a Disconnected tunnel, for example, ends here.
            return Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
