/*
 * Formats the remaining reauthentication time as minutes and seconds. The timeout comes from
 * Timeout in a plain REAUTHENTICATE state and from mpa_timeout in the MPA reauthenticate state. In
 * any other state it stays 0 and shows as "00:00". Null or unset input, or any exception, gives an
 * empty string.
 */
using System;
using System.Windows.Data;
using System.Windows;
using ObdeVio.Models;
using System.Diagnostics;

namespace MelteRex.ValueConverter.ReAuthentication
{
    public class ConvertToTimeExpire : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                if (value != null && value != DependencyProperty.UnsetValue)
                {
                    int timeoutAuthen = 0;
                    Authentication authen = (Authentication)value;
                    // State is tested first; mpa_state_info is read only when State is not
                    // REAUTHENTICATE, and a null there throws into the catch.
                    if (authen.State.Equals("REAUTHENTICATE"))
                    {
                        timeoutAuthen = authen.Timeout;
                    }
                    else if (authen.mpa_state_info.mpa_state.Equals("MPA REAUTHENTICATE"))
                    {
                        timeoutAuthen = authen.mpa_state_info.mpa_timeout;
                    }
                    TimeSpan? time = TimeSpan.FromSeconds(timeoutAuthen);
                    // Example: 125 seconds shows "02:05". The mm specifier holds only the minutes
                    // within an hour, so 3725 seconds also shows "02:05".
                    return String.Format("{0:mm\\:ss}", time);
                }
            }
            catch (Exception e)
            {
                Trace.TraceInformation($"Exception: {e}");
            }
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
