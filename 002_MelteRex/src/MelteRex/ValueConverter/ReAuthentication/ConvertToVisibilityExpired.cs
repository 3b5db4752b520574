/*
 * Shows an expired element only when a reauthentication wait has run out. That means State is
 * REAUTHENTICATE with Timeout 0, or the MPA state is MPA REAUTHENTICATE with mpa_timeout 0 and MPA
 * enabled. Everything else collapses the element, including null or unset input and any exception.
 */
using ObdeVio.Models;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Data;

namespace MelteRex.ValueConverter.ReAuthentication
{
    public class ConvertToVisibilityExpired : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                if (value != null && value != DependencyProperty.UnsetValue)
                {
                    Authentication authen = (Authentication)value;
                    int timeout = authen.Timeout;
                    // A missing mpa_state_info reads as timeout 0 and MPA disabled.
                    int timeoutMPA = authen.mpa_state_info?.mpa_timeout ?? 0;
                    bool mpaEnable = authen.mpa_state_info?.mpa_enable ?? false;
                    if (authen.State == "REAUTHENTICATE" && timeout == 0)
                        return Visibility.Visible;
                    // mpa_state_info is used here without a null check, so a null throws and the
                    // catch leads to Collapsed; a plain REAUTHENTICATE state with Timeout 0 has
                    // already returned Visible before this line.
                    if (authen.mpa_state_info.mpa_state.Equals("MPA REAUTHENTICATE") && timeoutMPA == 0 && mpaEnable)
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
