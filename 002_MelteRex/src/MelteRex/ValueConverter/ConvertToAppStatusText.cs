/*
 * Produces the localized status text shown under an app, from a requirements flag, the app's flow
 * state and its access record. Unmet requirements override the state. The connected state is
 * further split by the app's network initialization mode. States without a matching status produce
 * an empty string.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using MelteRex.Models;
using MelteRex.Properties.Languages;

namespace MelteRex.ValueConverter
{
    public class ConvertToAppStatusText : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Setup binding when window is loading
            if (values[0] == DependencyProperty.UnsetValue ||
                values[1] == DependencyProperty.UnsetValue)
            {
                return Visibility.Collapsed;
            }

            // Unmet requirements show their own message whatever the flow state is.
            if (!(bool)values[0])
                return Resources.ApplicationSection_Status_UnmetRequirements;

            string showStatusText;

            switch ((FlowState)values[1])
            {
                case FlowState.connected:
                    showStatusText = Resources.ApplicationSection_Status_Connected;
                    // The access record is read only in the connected case, so the third value
                    // matters only for that state.
                    var app = (ApplicationAccess)values[2];
                    if (app != null && app.network_access != null)
                    {
                        // A missing or unparsable initialization_mode falls back to on_demand,
                        // which keeps the plain connected text. For example, "always_on" gives the
                        // auto-connected text, while "bogus" or null gives the connected text.
                        if (!Enum.TryParse(app.network_access.initialization_mode, out InitializationModeType mode))
                        {
                            mode = InitializationModeType.on_demand;
                        }

                        if (mode.Equals(InitializationModeType.always_on))
                        {
                            showStatusText = Resources.ApplicationSection_Status_AutoConnected;
                        }
                    }
                    break;
                case FlowState.connecting:
                    showStatusText = Resources.ApplicationSection_Status_SettingUp;
                    break;
                case FlowState.error:
                    showStatusText = Resources.ApplicationSection_Status_Error;
                    break;
                // Any other state, such as none, disconnected or expired, shows no text.
                default:
                    showStatusText = string.Empty;
                    break;
            }

            return showStatusText;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
