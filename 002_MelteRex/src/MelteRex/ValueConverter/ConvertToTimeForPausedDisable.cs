/*
 * Turns a remaining pause or disable duration into a short localized "for ..." phrase, rounding to
 * whole hours or days once the span reaches an hour. Under an hour the exact minutes and seconds
 * are shown. Within a day, 30 minutes or more rounds the hour up; beyond a day, more than 12 hours
 * rounds the day up.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MelteRex.ValueConverter
{
    public class ConvertToTimeForPausedDisable : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {

            // Returns boolean false, not a string, while the binding has no value yet.
            if (value == DependencyProperty.UnsetValue)
                return false;
                

            var time = value as TimeSpan?;

            // A non-null value must be a TimeSpan; anything else leaves time null, and reading
            // Value then throws.
            if (value != null)
            {
                if (time.Value.Days < 1)
                {
                    // 0:12:30 gives "for 12:30" by way of the zero DateTime. A zero span fails the
                    // TotalSeconds test and ends in the hours branch below as "0 hours".
                    if (time.Value.TotalSeconds > 0 && time.Value.Hours < 1)
                    {
                        var datetime = default(DateTime) + time.Value;
                        return $"{MelteRex.Properties.Languages.Resources.ConnectionDialog_TimeFor} {string.Format("{0:mm:ss}", datetime)}";
                    }
                    else if (time.Value.Hours == 1 && time.Value.Minutes < 30)
                    {
                        return $"{MelteRex.Properties.Languages.Resources.ConnectionDialog_TimeFor} 1 {MelteRex.Properties.Languages.Resources.ConnectionDialog_TimeHour}";
                    }
                    else if (time.Value.Minutes < 30)
                    {
                        // 3:10 gives "3 hours".
                        return $"{MelteRex.Properties.Languages.Resources.ConnectionDialog_TimeFor} {time.Value.Hours} {MelteRex.Properties.Languages.Resources.ConnectionDialog_TimeHours}";
                    }
                    else if (time.Value.Minutes >= 30)
                    {
                       // Always true when reached, since every Minutes value below 30 was handled
                       // above; 3:40 gives "4 hours".
                       return $"{MelteRex.Properties.Languages.Resources.ConnectionDialog_TimeFor} {time.Value.Hours + 1} {MelteRex.Properties.Languages.Resources.ConnectionDialog_TimeHours}";
                    }
                }
                else
                {
                    if (time.Value.Days == 1)
                    {
                        // Only whole hours count, so 1 day 12:59 still reads "1 day" while 1 day
                        // 13:00 reads "2 days".
                        if (time.Value.Hours <= 12)
                        {
                            return $"{MelteRex.Properties.Languages.Resources.ConnectionDialog_TimeFor} 1 {MelteRex.Properties.Languages.Resources.ConnectionDialog_TimeDay}";
                        }
                        else
                        {
                           return $"{MelteRex.Properties.Languages.Resources.ConnectionDialog_TimeFor} 2 {MelteRex.Properties.Languages.Resources.ConnectionDialog_TimeDays}";
                        }
                    }
                    else if (time.Value.Hours <= 12)
                    {
                        return $"{MelteRex.Properties.Languages.Resources.ConnectionDialog_TimeFor} {time.Value.Days} {MelteRex.Properties.Languages.Resources.ConnectionDialog_TimeDays}";
                    }
                    else
                    {
                        // 3 days 14 hours gives "4 days".
                        return $"{MelteRex.Properties.Languages.Resources.ConnectionDialog_TimeFor} {time.Value.Days + 1} {MelteRex.Properties.Languages.Resources.ConnectionDialog_TimeDays}";
                    }
                }
            }

            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
