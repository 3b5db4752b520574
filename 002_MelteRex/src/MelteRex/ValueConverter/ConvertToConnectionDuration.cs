/*
 * Formats a TimeSpan as elapsed connection time for a WPF binding, using a shorter layout for
 * shorter spans. Under an hour it shows minutes and seconds, and under a day it shows the
 * TimeSpan's own text. From one day on it shows a day count with a localized singular or plural
 * word, followed by the clock part.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MelteRex.ValueConverter
{
    public class ConvertToConnectionDuration : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {

            // Returns boolean false, not a string, while the binding has no value yet.
            if (value == DependencyProperty.UnsetValue)
                return false;
               

            if (value != null)
            {
                // A non-null value must be a boxed TimeSpan, or the cast throws.
                var time = (TimeSpan)value;
                if (time.Hours < 1 && time.Days < 1)
                {
                    // Adding the span to DateTime's zero value lets DateTime formats print its
                    // parts; 00:05:07 becomes "05:07".
                    var datetime = default(DateTime) + time;
                    return $"{string.Format("{0:mm:ss}", datetime)}";
                }
                else if(time.Days < 1)
                {
                    // For 2:03:04 this prints "02:03:04".
                    return $"{time}";
                }
                else
                {                    
                    if (time.Days == 1)
                    {
                        var datetime = default(DateTime) + time;
                        // For 1 day 3:04:05 this gives "1", the singular word, then "03:04:05"; HH
                        // leaves out the day part that the DateTime also carries.
                        return $"{time.Days} {MelteRex.Properties.Languages.Resources.ConnectionDialog_TimeDay} {string.Format("{0:HH:mm:ss}", datetime)}";
                    }
                    else if (time.Days > 1)
                    {
                        var datetime = default(DateTime) + time;
                        return $"{time.Days} {MelteRex.Properties.Languages.Resources.ConnectionDialog_TimeDays} {string.Format("{0:HH:mm:ss}", datetime)}";
                    }                    
                }
            }

            // Only a null value reaches this.
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
