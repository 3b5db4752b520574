/*
 * Shows an element only when the bound Configuration's connection profile mode equals the
 * EnumMember text that EnumHelper returns for ProfileModeType.mpa or ProfileModeType.all. A null
 * or unset value collapses it, and so does a missing ts, connection_profile or profile_mode.
 */
using ObdeVio.Models;
using MelteRex.Helpers;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MelteRex.ValueConverter
{
    public class ConvertToVisibilityApplications : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == DependencyProperty.UnsetValue || value == null)
                return Visibility.Collapsed;

            // Any non-null value must be a Configuration, or the cast throws.
            var config = (Configuration)value;

            if (config.ts?.connection_profile?.profile_mode != null && (config.ts?.connection_profile?.profile_mode == EnumHelper.GetAttributeOfType<System.Runtime.Serialization.EnumMemberAttribute>(ProfileModeType.mpa).Value || config.ts?.connection_profile?.profile_mode == EnumHelper.GetAttributeOfType<System.Runtime.Serialization.EnumMemberAttribute>(ProfileModeType.all).Value))
                return Visibility.Visible;
            else
                return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
