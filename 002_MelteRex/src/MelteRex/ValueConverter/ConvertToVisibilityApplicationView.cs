/*
 * Chooses which of three parts of an applications panel is visible: an image, an application list
 * or a button, named by the converter parameter. One shared decision maps the bound flags, a
 * profile mode text and an optional count to a visibility for each part. GetVisibilityByParameter
 * then returns the one the parameter asks for.
 */
using ObdeVio.Models;
using MelteRex.Helpers;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace MelteRex.ValueConverter
{
    public class ConvertToVisibilityApplicationView : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            //if any value is unset
            if (values.Any(value => value == DependencyProperty.UnsetValue))
                return Visibility.Hidden;

            // True when the helper accepts values[3] and it equals the name of
            // ProfileModeType.mpa.
            bool isDAR = ValueConverterHelpers.IsValueValid(values[3]) && ((string)values[3]).Equals(ProfileModeType.mpa.ToString()) ? true : false;

            // The button shows when values[0] is not true and isDAR is false, or values[2] is
            // true, or values[1] is not true.
            if ((!IsValueTrue(values[0]) && !isDAR) || IsValueTrue(values[2]) || !IsValueTrue(values[1]))
            {
                return GetVisibilityByParameter(parameter, Visibility.Collapsed, Visibility.Collapsed, Visibility.Visible);
            }
            else
            {
                // The length test runs first, so a four-value binding always lands on the list.
                // With values[0] false, values[1] true, values[2] false, values[3] "mpa",
                // values[4] 0 and parameter "Image", the result is Visible. values[4] must be a
                // boxed int.
                if (values.Length > 4 && (int)values[4] == 0)
                    return GetVisibilityByParameter(parameter, Visibility.Visible, Visibility.Collapsed, Visibility.Collapsed);
                else
                    return GetVisibilityByParameter(parameter, Visibility.Collapsed, Visibility.Visible, Visibility.Collapsed);
            }
        }


        private static bool IsValueTrue(object value)
        {
            // Null counts as false; a non-null value must be a bool.
            return value != null && (bool)value;
        }


        private static object GetVisibilityByParameter(object parameter, Visibility imageVisibility, Visibility listAppVisibility, Visibility buttonVisibility)
        {
            if (parameter != null)
            {
                switch ((string)parameter)
                {
                    case "Image":
                        return imageVisibility;
                    case "ListApp":
                        return listAppVisibility;
                    case "Button":
                        return buttonVisibility;
                }
            }

            // A null or unknown parameter hides the element but keeps its layout space.
            return Visibility.Hidden;
        }


        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
