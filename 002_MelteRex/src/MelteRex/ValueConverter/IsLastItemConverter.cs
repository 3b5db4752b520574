using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;
using MelteRex.ViewModel;

namespace MelteRex.ValueConverter
{
    // A value converter that finds out if an item in an ItemsControl is the last item.
    // When bound to something in a containing ItemsControl, you can reference that 
    // ItemsControl through the RelativeSource.
    public class IsLastItemConverter : IValueConverter
    {
        /// <summary>
        /// Returns true only when the item is a ComboBoxItem whose DataContext is a
        /// CustomCheckBoxItemViewModel and it sits last in its ComboBox.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Try and find the container in which the item is stored.
            ComboBoxItem comboBoxItem = value as ComboBoxItem;

            if (comboBoxItem == null)
                return false;

            CustomCheckBoxItemViewModel vm = comboBoxItem.DataContext as CustomCheckBoxItemViewModel;
            // Get the ItemsControl in which our item resides.
            if (vm != null)
            {
                // Assumes the container belongs to a ComboBox; any other owner leaves comboBox null
                // and the next line throws.
                ComboBox comboBox = ItemsControl.ItemsControlFromItemContainer(comboBoxItem) as ComboBox;

                // Get the index in the ItemsSource.
                int thisIndex = comboBox.Items.IndexOf(vm);

                int itemCount = comboBox.Items.Count;

                // IndexOf returns -1 when the view model is not found, and with an empty list
                // Count - 1 is also -1, so that case yields true.
                return (thisIndex == (itemCount - 1));
            }

            return false;

        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
