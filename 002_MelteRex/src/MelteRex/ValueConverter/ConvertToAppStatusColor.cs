/*
 * Chooses the status label's brush from two values: whether requirements are met, and the app's
 * flow state. Unmet requirements and the error state share one fixed brush, connected gets a
 * second fixed brush, and everything else falls back to the ColorLbCaption application resource.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using MelteRex.Models;

namespace MelteRex.ValueConverter
{
    public class ConvertToAppStatusColor : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Setup binding when window is loading
            if (values[0] == DependencyProperty.UnsetValue ||
                values[1] == DependencyProperty.UnsetValue)
            {
                return Application.Current.TryFindResource("ColorLbCaption");
            }

            // The requirements flag takes precedence over state, so a false first value gives the
            // same brush as the error state even when the app is connected.
            if (!(bool)values[0])
                return new BrushConverter().ConvertFrom("#E07283") as SolidColorBrush;

            if ((FlowState)values[1] == FlowState.connected)
                return new BrushConverter().ConvertFrom("#00DB8C") as SolidColorBrush;
            else if ((FlowState)values[1] == FlowState.error)
                return new BrushConverter().ConvertFrom("#E07283") as SolidColorBrush;

            return Application.Current.TryFindResource("ColorLbCaption");
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
