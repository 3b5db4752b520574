/*
 * Shows an element when the bound Configuration has a profile mode equal to the EnumMember text of
 * ProfileModeType.ts. It also shows when that mode is set to anything else and the posture check
 * failed.
 */
using ObdeVio.Models;
using MelteRex.Helpers;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MelteRex.ValueConverter
{
    public class ConvertToVisibilityCompliance : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == DependencyProperty.UnsetValue || value == null)
                return Visibility.Collapsed;

            var config = (Configuration)value;

            // Without a profile mode the element stays collapsed, even if posture_check_failed is
            // true.
            if (config.ts?.connection_profile?.profile_mode != null)
            {
                if (config.ts?.connection_profile?.profile_mode == EnumHelper.GetAttributeOfType<System.Runtime.Serialization.EnumMemberAttribute>(ProfileModeType.ts).Value)
                    return Visibility.Visible;
                else if (config.posture_status != null && config.posture_status.posture_check_failed)
                    return Visibility.Visible;
            }

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
