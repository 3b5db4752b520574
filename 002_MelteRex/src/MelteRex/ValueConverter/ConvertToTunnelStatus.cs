/*
 * Picks the localized status text for the tunnel from six bound values: authentication state,
 * tunnel state, internet flag, captive-portal flag, registration text and a boolean. Before a
 * tunnel state exists it reports authentication progress. Afterwards, for authenticated or
 * reauthenticating sessions, network problems and registration progress take priority over the
 * tunnel state itself. Any other combination yields an empty string.
 */
using MelteRex.Helpers;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace MelteRex.ValueConverter
{
    public class ConvertToTunnelStatus : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Returns boolean false, not text, while any binding is unset; the binding must supply
            // six values.
            if (values.Any(x => x == DependencyProperty.UnsetValue))
                return false;

            //Waiting For Authentication
            if (values[0] != null && values[0].ToString() == "UNAUTHENTICATED" && values[1] == null)
                return MelteRex.Properties.Languages.Resources.TunnelStatus_Authenticating;

            //Waiting For Registration
            if (values[0] != null && values[0].ToString() == "AUTHENTICATED" && values[1] == null)
                return MelteRex.Properties.Languages.Resources.TunnelStatus_Authenticated;

            // A REAUTHENTICATE state with no tunnel state passes neither check above and ends with
            // the empty string.
            if (values[0] != null && values[1] != null && values[5] != null)
            {
                if (values[0].ToString() == "AUTHENTICATED" || values[0].ToString() == "REAUTHENTICATE")
                {
                    //values[3] ==> IsCaptivePortal
                    if (values[3] != null && (bool)values[3])
                        return MelteRex.Properties.Languages.Resources.TunnelStatus_CaptivePortal;

                    //values[2] ==> IsInternetConnected
                    if (values[2] != null && !(bool)values[2])
                        return MelteRex.Properties.Languages.Resources.TunnelStatus_NoInternet;

                    //values[4] ==> Registration
                    if (values[4] != null && (values[4].ToString() == "Registering"))
                    {
                        return MelteRex.Properties.Languages.Resources.TunnelStatus_Registering;

                    }else if (values[4] != null && (values[4].ToString() == "AccessForbidden"))
                    {
                        return MelteRex.Properties.Languages.Resources.TunnelStatus_AccessForbidden;
                    }

                    //values[1] ==> TunnelStatus State
                    if (values[1].ToString() == ObdeVio.Common.StatusEnum.TunnelStatus.Connected.ToString())
                        return MelteRex.Properties.Languages.Resources.TunnelStatus_Secured;
                    else if (values[1].ToString() == ObdeVio.Common.StatusEnum.TunnelStatus.Disconnected.ToString() && ((bool)values[5]) == true)
                        return MelteRex.Properties.Languages.Resources.TunnelStatus_TrustedNetwork;
                    else if (values[4] != null && values[4].ToString().Equals("Registered"))
                        return ObdeVio.Common.Message.TunnelStatusConverter.GetLocalizedString(values[1].ToString());
                    else
                    {
                        // Gives the same result as the registered case, but logs it so that
                        // unexpected registration values show up in the trace output.
                        Trace.TraceInformation(String.Format("ConvertToTunnelStatus unexpected state. {0},{1},{2},{3}", values.Length.ToString(), values[0].ToString(), values[1].ToString(), values[4] != null ? values[4].ToString() : ""));
                        return ObdeVio.Common.Message.TunnelStatusConverter.GetLocalizedString(values[1].ToString());
                    }
                }
            }
            // Reached for any authentication state other than the two handled, or when values[0],
            // values[1] or values[5] is null.
            return "";
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
