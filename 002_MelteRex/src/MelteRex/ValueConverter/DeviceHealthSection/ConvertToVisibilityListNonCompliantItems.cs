/*
 * Turns a bound boolean into visibility for the non-compliant items list: true shows it, while
 * false, null or an unset source collapses it; converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MelteRex.ValueConverter.DeviceHealthSection
{
    public class ConvertToVisibilityListNonCompliantItems : IValueConverter
    {
        public object Convert(object value, Type targetType, Object parameter, CultureInfo culture)
        {
            // An unset binding source collapses the list too.
            if (value == DependencyProperty.UnsetValue)
            {
                return System.Windows.Visibility.Collapsed;
            }

            // A non-null value that is not a bool throws InvalidCastException on this cast.
            if (value == null || !(bool)value)
            {
                return System.Windows.Visibility.Collapsed;
            }

            return System.Windows.Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, Object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
