/*
 * Decides whether an app's launch button is shown, from four values in order: requirements flag,
 * flow state, access mode string and access record. The button is hidden for rejected inputs,
 * unmet requirements or the connecting state. It is also hidden for a connected network app whose
 * mode is always_on and which has no launch URL. In every other case it is visible.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using MelteRex.Models;
using MelteRex.Helpers;

namespace MelteRex.ValueConverter
{
    public class ConvertToVisibilityOfLaunchBtn : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // If ValueConverterHelpers.IsValueValid rejects any of the four inputs, the button is
            // hidden.
            if (ValueConverterHelpers.IsValueValid(values[0]) == false ||
                ValueConverterHelpers.IsValueValid(values[1]) == false ||
                ValueConverterHelpers.IsValueValid(values[2]) == false ||
                ValueConverterHelpers.IsValueValid(values[3]) == false)
            {
                return Visibility.Collapsed;
            }

            // Hide button when requirement is not met
            if (!(bool)values[0])
            {
                return Visibility.Collapsed;
            }

            // Hide button while connecting
            if ((FlowState)values[1] == FlowState.connecting)
            {
                return Visibility.Collapsed;
            }

            // Only this network path can hide the button beyond the checks above. For example, an
            // always_on app without a URL in state error stays visible, as does a connected
            // always_on app that has a URL.
            if (((string)values[2]).Equals(AccessModeType.network.ToString()))
            {
                var mode = ((ApplicationAccess)values[3])?.network_access?.initialization_mode;
                if (mode == InitializationModeType.always_on.ToString())
                {
                    // hide launch button when network app connected
                    if (string.IsNullOrEmpty(((ApplicationAccess)values[3])?.network_access?.launch_url))
                    {
                        if ((FlowState)values[1] == FlowState.connected)
                        {
                            return Visibility.Collapsed;
                        }
                    }
                }
            }

            return Visibility.Visible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
