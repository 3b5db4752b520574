/*
 * Toggles between two elements depending on whether any application in the bound list has a
 * connected flow and is applicable, using the same filter as the application count. A null
 * parameter gives the element meant to show when such apps exist. Any non-null parameter inverts
 * the result.
 */
using MelteRex.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MelteRex.ValueConverter
{
    public class ConvertToVisibilityExpandMenuListApp : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // An unset value hides the element regardless of the parameter.
            if (value == DependencyProperty.UnsetValue)
                return Visibility.Hidden;

            var list = value as List<AppData>;

            if (list != null && list.Count > 0)
            {
                if (list.FindAll(x => x.appFlowInfo?.FlowState == FlowState.connected && x.IsApplicable).Count > 0)
                    return parameter == null ? Visibility.Visible : Visibility.Collapsed;
            }

            // Empty lists, null and non-list values are treated as having no connected apps.
            return parameter == null ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
