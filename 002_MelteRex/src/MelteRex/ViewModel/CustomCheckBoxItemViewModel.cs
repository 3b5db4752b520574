/*
 * Holds a fixed label and a checked flag for one check box in a list. Setting IsChecked raises
 * PropertyChanged only when the value really changes, so assigning the same value again notifies
 * no binding.
 */
using System.ComponentModel;

namespace MelteRex.ViewModel
{
    /// <summary>
    /// One checkable entry of a drop-down list, such as an application filter.
    /// </summary>
    public class CustomCheckBoxItemViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private bool _isChecked;

        public CustomCheckBoxItemViewModel(string text)
        {
            Text = text;
        }

        public string Text { get; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value)
                {
                    return;
                }
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsChecked"));
            }
        }
    }
}
