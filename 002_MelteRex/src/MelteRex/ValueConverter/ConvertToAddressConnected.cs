/*
 * Turns a set of bound values into one localized connection-status line for a WPF multi-binding.
 * Convert reads the values by position. Index 0 is compared to "UNAUTHENTICATED", index 1 to
 * tunnel status names, and index 2 supplies the address text. Indices 3, 4 and 5 are cast to bool,
 * and index 6 is compared to "Registering" and "AccessForbidden". The checks run in a fixed order,
 * so a captive-portal or no-internet flag wins over any tunnel status. ConvertBack is not
 * supported.
 */
using ObdeVio.Common;
using static ObdeVio.Common.Message;
using MelteRex.Properties.Languages;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace MelteRex.ValueConverter
{
    public class ConvertToAddressConnected : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Any unset binding source gives an empty string before any cast is tried.
            if (values.Any(x => x == DependencyProperty.UnsetValue))
                return string.Empty;
            string result = string.Empty;
            // Text is produced only when index 0 is present and not "UNAUTHENTICATED" and a tunnel
            // status is present; otherwise the result stays empty.
            if (values.Length >= 2 && values[0] != null && values[0].ToString() != "UNAUTHENTICATED"
                && values[1] != null)
            {
                if ((values[4] != null) && (bool)values[4])
                    return Resources.TunnelStatus_CaptivePortal;

                // A null index 3 counts as having internet, so only an explicit false shows the
                // no-internet text.
                if ((values[3] != null) && !(bool)values[3])
                    return Resources.TunnelStatus_NoInternet;

                if (values[6] != null && values[6].ToString() == "Registering")
                    return Resources.TunnelStatus_Registering;

                if (values[6] != null && values[6].ToString() == "AccessForbidden")
                    return Resources.TunnelStatus_AccessForbidden;

                // Disconnected with the index 5 flag true reads as a trusted network instead of
                // plain disconnected.
                if (values[1].ToString() == StatusEnum.TunnelStatus.Disconnected.ToString() && values[5] != null && (bool)values[5])
                {
                    result = Resources.TunnelStatus_TrustedNetwork;
                }
                else if (values[1].ToString() == StatusEnum.TunnelStatus.Connected.ToString())
                {
                    if (values.Length > 2 && values[2] != null && !string.IsNullOrEmpty(values[2].ToString()))
                    {
                        result = $"{Resources.TunnelStatus_Connected} {Resources.ConnectionSection_TextTo} {values[2]}";
                    }
                    else
                    {
                        result = Resources.TunnelStatus_Connected;
                    }
                }
                else
                {
                    // Any other tunnel status is handed to
                    // TunnelStatusConverter.GetLocalizedString by its string name.
                    return TunnelStatusConverter.GetLocalizedString(values[1].ToString());
                }
            }
            return result;
        }


        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
