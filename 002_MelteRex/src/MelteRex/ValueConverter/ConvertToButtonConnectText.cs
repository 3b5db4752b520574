/*
 * Chooses the connect button caption from three bound values. The expired caption appears only
 * when indices 0 and 1 are both true and index 2 is not "Disconnected". Every other case gives the
 * plain connect caption, including an unset source.
 */
using MelteRex.Properties.Languages;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace MelteRex.ValueConverter
{
    public class ConvertToButtonConnectText : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Any(x => x == DependencyProperty.UnsetValue))
                return Resources.LoginDialog_BtnConnect;

            // Equals is called on the bound object itself, so it matches only a value equal to the
            // string "Disconnected"; a null index 2 leads to the plain caption.
            if ((values[0] != null) && (bool)values[0]
                               && (values[1] != null) && (bool)values[1]
                               && (values[2] != null) && !values[2].Equals("Disconnected"))
                return Resources.LoginDialog_BtnConnect_Expired;

            return Resources.LoginDialog_BtnConnect;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
