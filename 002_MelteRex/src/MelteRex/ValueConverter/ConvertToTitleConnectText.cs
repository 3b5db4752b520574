/*
 * Chooses the connect dialog title. The result is empty when index 2 reads "Disconnected" or index
 * 0 is not true. Otherwise it is the expired title when index 1 is true and the normal title when
 * it is not.
 */
using MelteRex.Properties.Languages;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace MelteRex.ValueConverter
{
    /// <summary>
    ///  Converts values from isAuthenticated, isExpired and TunnelStatus status
    /// </summary>
    public class ConvertToTitleConnectText : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // An unset source returns boolean false, not a string.
            if (values.Any(x => x == DependencyProperty.UnsetValue))
                return false;

            // This check runs first, so it hides the title even for an authenticated, expired
            // session; comparing through ToString also matches an enum value named Disconnected.
            if ((values[2] != null) && values[2].ToString().Equals("Disconnected"))
                return string.Empty;

            if ((values[0] != null) && (bool)values[0])
            {
                // A null index 1 counts as not expired and gives the normal title.
                if (values[1] != null && (bool)values[1])
                    return Resources.LoginDialog_TitleConnect_Expired;

                return Resources.LoginDialog_TitleConnect;
            }
            else
                return string.Empty;
        }


        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
