/*
 * Provides small checks used by value converters, which treat null and
 * DependencyProperty.UnsetValue as invalid. It also builds two-letter initials for a logo from a
 * name.
 */
using System;
using System.Windows;

namespace MelteRex.Helpers;

public static class ValueConverterHelpers
{
    public static bool IsValueValid(object value)
    {
        if (value != DependencyProperty.UnsetValue && value != null)
        {
            return true;
        }

        return false;
    }
    public static bool IsStringValueValid(object value, string comparisonValue)
    {
        if (value != DependencyProperty.UnsetValue && value != null && value.ToString().Equals(comparisonValue))
        {
            return true;
        }

        return false;
    }

    public static string GetLogoTextFromName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return string.Empty;
        }

        // Compute the 2 characters from application's name.
        if (name.Trim().Contains(' '))
        {
            // For two or more words, takes the first letter of each of the first two words; for
            // example, "  my app tool " gives "MA".
            string[] nameArray = name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string text = nameArray[0].Substring(0,1) + nameArray[1].Substring(0,1);
            return text.ToUpper();
        }
        else
        {
           // For a single word, takes its first two characters, or one if that is all there is, so
           // "x" gives "X". A name of only spaces yields an empty string here.
           return name.Trim().Substring(0, Math.Min(2, name.Trim().Length)).ToUpper();
        }
    }
}
