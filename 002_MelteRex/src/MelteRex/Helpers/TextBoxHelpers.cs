/*
 * Mirrors a TextBox's text both ways through the attached string property TextBoxCommand: setting
 * the property writes it into the TextBox, and each edit writes the text back into the property.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelteRex.Helpers;

public static class TextBoxHelpers
{
    public static string GetTextBoxCommand(DependencyObject target)
    {
        return (string)target.GetValue(TextBoxCommandProperty);
    }

    public static void SetTextBoxCommand(DependencyObject target, string value)
    {
        target.SetValue(TextBoxCommandProperty, value);
    }

    public static readonly DependencyProperty TextBoxCommandProperty =
        DependencyProperty.RegisterAttached("TextBoxCommand", typeof(string),
            typeof(TextBoxHelpers), new PropertyMetadata(null, OnTextBoxCommandChanged));

    /// <summary>
    /// The handler is detached before Text is assigned so the assignment does not re-enter
    /// HandleTextChanged. Removing it before adding also keeps repeated changes from stacking
    /// handlers.
    /// </summary>
    private static void OnTextBoxCommandChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        (target as TextBox).TextChanged -= HandleTextChanged;
        var box = target as TextBox;
        var newText = (string)e.NewValue;

        box.Text = newText;
        box.TextChanged += HandleTextChanged;
    }

    private static void HandleTextChanged(object sender, RoutedEventArgs e)
    {
        var box = sender as TextBox;

        // The change callback runs only when the value differs, and it then reassigns the same
        // text while the handler is detached.
        box.SetValue(TextBoxCommandProperty, box.Text);
    }
}
