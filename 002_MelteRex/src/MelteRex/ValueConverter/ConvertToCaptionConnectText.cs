/*
 * Picks the connect dialog caption, returning text only when index 0 is true and the status at
 * index 1 is not "Disconnected"; every other case gives an empty string.
 */
using MelteRex.Properties.Languages;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace MelteRex.ValueConverter
{
    /// <summary>
    ///  Converts values from isAuthenticated, UI_Status and IsExpired status
    /// </summary>
    public class ConvertToCaptionConnectText : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // An unset source returns boolean false, not a string.
            if (values.Any(x => x == DependencyProperty.UnsetValue))
                return false;
            if (values[0] != null && (bool)values[0])
            {
                // A null status counts the same as any status other than "Disconnected", so the
                // caption still shows.
                if ((values[1] != null && !values[1].Equals("Disconnected")) || values[1] == null)
                {
                    // Index 2 selects the variant: false gives the normal caption and true gives
                    // the expired one.
                    if (!(bool)values[2])
                    {
                        return Resources.LoginDialog_CaptionConnect;
                    }
                    else
                    {
                        return Resources.LoginDialog_CaptionConnect_Expired;
                    }

                }
            }
            return string.Empty;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
