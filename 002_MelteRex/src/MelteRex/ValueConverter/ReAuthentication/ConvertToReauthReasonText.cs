/*
 * Chooses the reason text shown when reauthentication is needed. A plain REAUTHENTICATE state
 * gives the CPS reason. An MPA reauthenticate state picks among the re-enable, single-app,
 * multi-app and multiple-expired texts, using mpa_enable, the count of expired app sessions and
 * the MPA timeout. Any exception is traced, and the CPS reason is the default.
 */
using MelteRex.Properties.Languages;
using System;
using System.Diagnostics;
using System.Windows.Data;

namespace MelteRex.ValueConverter.ReAuthentication
{
    public class ConvertToReauthReasonText : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                ObdeVio.Models.Authentication authen = (ObdeVio.Models.Authentication)value;
                bool checkState = false;
                bool checkStateMpa = false;

                if (authen.State == "REAUTHENTICATE")
                {
                    checkState = true;
                }
                // mpa_state_info and mpa_state are used without null checks, so a null in either
                // throws and ends in the CPS reason through the catch, even when State alone would
                // have matched.
                if (authen.mpa_state_info.mpa_state.Equals("MPA REAUTHENTICATE"))
                {
                    checkStateMpa = true;
                }
                if (checkState)
                {
                    return Resources.ReAuthenticationDialog_Cps_Reason;
                }
                if (checkStateMpa)
                {
                    // A disabled MPA takes precedence over the session count and timeout.
                    if (!authen.mpa_state_info.mpa_enable)
                        return Resources.ReAuthentication_Mpa_Reason_ReEnable;
                    int timeout = authen.mpa_state_info.mpa_timeout;
                    // Example: 0 sessions always gives single-app, whatever the timeout. 1 session
                    // with timeout 0 gives single-app and with timeout 30 gives multi-apps. 3
                    // sessions with timeout 0 gives multiple-expired. Negative counts fall to the
                    // default branch.
                    switch (authen.mpa_state_info.totalExpiredAppSessions)
                    {
                        case 0:
                            return Resources.ReAuthentication_Mpa_Reason_SingleApp;
                        case 1:
                            if (timeout == 0)
                                return Resources.ReAuthentication_Mpa_Reason_SingleApp;
                            return Resources.ReAuthentication_Mpa_Reason_MultiApps;
                        default:
                            if (timeout == 0)
                                return Resources.ReAuthentication_Mpa_Reason_MultipleApp_Expired;
                            return Resources.ReAuthentication_Mpa_Reason_MultiApps;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceInformation($"Exception: {e}");
            }
            return Resources.ReAuthenticationDialog_Cps_Reason;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
