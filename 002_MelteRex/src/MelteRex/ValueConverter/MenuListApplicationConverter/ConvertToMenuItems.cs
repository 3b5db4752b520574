/*
 * Turns a Collection of AppData into the short list a menu shows. The apps are sorted by
 * RecentlyUsed from highest to lowest and at most five are kept. Any other input, including an
 * unset value, gives null.
 */
using MelteRex.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace MelteRex.ValueConverter.MenuListApplicationConverter
{
    public class ConvertToMenuItems : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == DependencyProperty.UnsetValue)
                return null;

            // The as cast gives null for anything that is not a Collection<AppData> or a type
            // derived from it, and that ends in null.
            Collection<Models.AppData> apps = value as Collection<Models.AppData>;
            if (apps == null)
                return null;
            // Example: eight apps give the five with the largest RecentlyUsed, while three apps
            // give all three sorted; either way a new List is returned.
            if (apps.Count > 5)
                return apps.OrderByDescending(x => x.RecentlyUsed).Take(5).ToList();
            else
                return apps.OrderByDescending(x => x.RecentlyUsed).ToList();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
