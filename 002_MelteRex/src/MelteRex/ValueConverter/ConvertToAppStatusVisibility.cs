/*
 * Decides whether the app status label is shown, matching the cases in which the status text
 * converter yields text. The label is visible when requirements are unmet or the state is
 * connected, connecting or error. It is collapsed otherwise and while bindings are still unset.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using MelteRex.Models;

namespace MelteRex.ValueConverter
{
    public class ConvertToAppStatusVisibility : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Setup binding when window is loading
            if (values[0] == DependencyProperty.UnsetValue ||
                values[1] == DependencyProperty.UnsetValue)
            {
                return Visibility.Collapsed;
            }

            // Unmet requirements show the label regardless of the flow state.
            if (!(bool)values[0])
            {
                return Visibility.Visible;
            }

            switch ((FlowState)values[1])
            {
                case FlowState.connected:
                case FlowState.connecting:
                case FlowState.error:
                    return Visibility.Visible;
            }


            return Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
