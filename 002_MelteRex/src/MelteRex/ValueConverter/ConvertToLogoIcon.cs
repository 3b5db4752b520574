/*
 * Supplies an app's logo image from two values: an identifier and a display name. It first looks
 * for a stored PNG named after the identifier in the storage folder read from the registry helper.
 * Without such a file, it draws a text logo derived from the trimmed name. Unset inputs and any
 * exception fall back to a text logo built from the fixed string "MS".
 */
using MelteRex.Helpers;
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace MelteRex.ValueConverter
{
    public class ConvertToLogoIcon : IMultiValueConverter
    {
        /// <summary>
        /// The path is read once per converter instance. An empty path skips the file lookup and
        /// goes straight to the text logo.
        /// </summary>
        private readonly string _storagePath = RegistryHelper.GetLogoIconStoragePath();

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                if (values[0] == DependencyProperty.UnsetValue ||
                    values[1] == DependencyProperty.UnsetValue)
                {
                    return ImageHelper.CreateLogoImageSource("MS");
                }

                if (values[0] is not null && !string.IsNullOrEmpty(values[0].ToString()) && !string.IsNullOrEmpty(_storagePath))
                {
                    // For example, the identifier "42" is looked up as 42.png directly inside the
                    // storage folder.
                    string filePath = Path.Combine(_storagePath, values[0].ToString() + ".png");
                    if (File.Exists(filePath))
                    {
                        BitmapImage image = new BitmapImage();
                        // ReadWrite sharing lets the file be opened even while another handle has
                        // it open for reading or writing.
                        using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            image.BeginInit();
                            image.StreamSource = fs;
                            // OnLoad decodes the whole image during EndInit, so the bitmap stays
                            // usable after the using block disposes the stream.
                            image.CacheOption = BitmapCacheOption.OnLoad;
                            image.EndInit();
                        }
                        return image;
                    }
                }

                // A null name makes ToString throw, which lands in the catch and yields the fixed
                // fallback logo.
                return ImageHelper.CreateLogoImageSource(ValueConverterHelpers.GetLogoTextFromName(values[1].ToString().Trim()));
            }
            catch
            {
                return ImageHelper.CreateLogoImageSource("MS");
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
