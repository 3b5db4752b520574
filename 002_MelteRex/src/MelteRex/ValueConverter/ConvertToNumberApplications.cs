/*
 * Shows the number of connected, applicable applications in parentheses. A list where two of three
 * entries have a connected flow state and are applicable gives "(2)".
 */
using MelteRex.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MelteRex.ValueConverter
{
    public class ConvertToNumberApplications : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == DependencyProperty.UnsetValue)
                return string.Empty;

            // Any value that is not a List<AppData> becomes null here and yields an empty string.
            var list = value as List<AppData>;

            if (list != null && list.Count > 0)
            {
                // Entries with no appFlowInfo are not counted.
                return $"({list.FindAll(x => x.appFlowInfo?.FlowState == FlowState.connected && x.IsApplicable).Count})";
            }

            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
