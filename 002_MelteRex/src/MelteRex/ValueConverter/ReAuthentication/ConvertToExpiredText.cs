/*
 * Picks the expiry message for the reauthentication dialog from an Authentication value. A plain
 * REAUTHENTICATE state outranks the MPA one. Anything else falls to the CPS reason text, including
 * a null value or one that fails the cast; in those cases the exception is logged through Trace
 * first.
 */
using ObdeVio.Models;
using MelteRex.Properties.Languages;
using System;
using System.Diagnostics;
using System.Windows.Data;

namespace MelteRex.ValueConverter.ReAuthentication
{
    public class ConvertToExpiredText : IValueConverter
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
                // The null-conditional makes a missing mpa_state_info simply not match, instead of
                // throwing.
                if (authen.mpa_state_info?.mpa_state == "MPA REAUTHENTICATE")
                {
                    checkStateMpa = true;
                }
                // Both flags are set before either is used, and State is tested first, so the
                // plain expired message wins when both states match.
                if (checkState)
                {
                    return Resources.ReAuthenticationDialog_Expired;
                }
                if (checkStateMpa)
                {
                    return Resources.ReAuthentication_Mpa_Reason_Expired;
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
