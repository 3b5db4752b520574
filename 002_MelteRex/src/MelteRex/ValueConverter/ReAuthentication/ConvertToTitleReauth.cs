/*
 * Chooses the reauthentication dialog header from an Authentication at index 0 and a string at
 * index 1. A plain REAUTHENTICATE state gives the default header when index 1 is "open"; otherwise
 * the title depends on whether Timeout is 0. An MPA reauthenticate state picks between the
 * extend-session and MPA-session headers using mpa_timeout. Missing input and any other state give
 * the default header.
 */
using MelteRex.Properties.Languages;
using System;
using System.Windows;

using System.Windows.Data;

namespace MelteRex.ValueConverter.ReAuthentication
{
    public class ConvertToTitleReauth : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only indices 0 and 1 are checked; if either is null or unset, the default header is
            // returned before any cast.
            if (values[0] == null || values[0] == DependencyProperty.UnsetValue ||
               values[1] == null || values[1] == DependencyProperty.UnsetValue)
            {
                return Resources.ReAuthenticationDialog_Header;
            }
            ObdeVio.Models.Authentication authen = (ObdeVio.Models.Authentication)values[0];
            bool checkState = false;
            bool checkStateMpa = false;
            if (authen.State == "REAUTHENTICATE")
            {
                checkState = true;
            }
            if (authen.mpa_state_info?.mpa_state == "MPA REAUTHENTICATE")
            {
                checkStateMpa = true;
            }

            if (checkState)
            {
                // Index 1 is cast to string and must equal "open" exactly for the default header
                // to show here.
                if ((string)values[1] == "open")
                    return Resources.ReAuthenticationDialog_Header;
                // Timeout 0 gives the expired connect title, while a Timeout of 45 gives the
                // normal connect title.
                if (authen.Timeout == 0)
                    return Resources.LoginDialog_TitleConnect_Expired;
                return Resources.LoginDialog_TitleConnect;
            }

            if (checkStateMpa)
            {
                // Example: mpa_timeout 60 gives the extend-session header, and 0 or a negative
                // value gives the MPA-session header.
                if (authen.mpa_state_info.mpa_timeout > 0)
                    return Resources.ReAuthenticationDialog_Header_Extend_App_Session;
                return Resources.ReAuthenticationDialog_Header_For_MPA_Session;
            }
            return Resources.ReAuthenticationDialog_Header;
        }



        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
