/*
 * Shows a countdown element while a reauthentication timeout is still running. For any State other
 * than AUTHENTICATED, Timeout alone decides. An authenticated session shows it only in the MPA
 * reauthenticate state with a positive mpa_timeout. Null or unset input, or any exception,
 * collapses it.
 */
using System;
using System.Windows.Data;
using System.Windows;
using ObdeVio.Models;
using System.Diagnostics;

namespace MelteRex.ValueConverter.ReAuthentication
{
    public class ConvertToVisibilityTimeExpire : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {

                if (value != null && value != DependencyProperty.UnsetValue)
                {
                    Authentication authen = (Authentication)value;
                    int timeout = authen.Timeout;
                    int timeoutMPA = authen.mpa_state_info?.mpa_timeout ?? 0;
                    // Example: State REAUTHENTICATE with Timeout 30 is Visible and with Timeout 0
                    // is Collapsed; MPA values are ignored on this path.
                    if (authen.State != "AUTHENTICATED")
                    {
                        if (timeout > 0)
                            return Visibility.Visible;
                        return Visibility.Collapsed;
                    }

                    // This is reached only for an AUTHENTICATED state; a null mpa_state_info
                    // throws here and ends as Collapsed through the catch.
                    if (authen.mpa_state_info.mpa_state.Equals("MPA REAUTHENTICATE") && timeoutMPA > 0)
                        return Visibility.Visible;


                }
            }
            catch (Exception e)
            {
                Trace.TraceInformation($"Exception: {e}");
            }
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
