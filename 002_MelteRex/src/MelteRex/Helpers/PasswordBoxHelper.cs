using System.Windows;
using System.Windows.Controls;

namespace MelteRex.Helpers;

/// <summary>
/// Lets a PasswordBox password be data bound through BoundPassword, which only takes effect while
/// BindPassword is true.
/// </summary>
public static class PasswordBoxHelper
{
    // BoundPassword -- Set/Get
    public static readonly DependencyProperty BoundPassword =
    DependencyProperty.RegisterAttached("BoundPassword", typeof(string), typeof(PasswordBoxHelper),
      new PropertyMetadata(string.Empty, OnBoundPasswordChanged));

    // BindPassword -- Set/Get
    public static readonly DependencyProperty BindPassword =
        DependencyProperty.RegisterAttached("BindPassword", typeof(bool), typeof(PasswordBoxHelper), new PropertyMetadata(false, OnBindPasswordChanged));

    // UpdatingPassword -- Set/Get
    private static readonly DependencyProperty UpdatingPassword =
    DependencyProperty.RegisterAttached("UpdatingPassword", typeof(bool), typeof(PasswordBoxHelper), new PropertyMetadata(false));

    /// <summary>
    /// Runs when BoundPassword changes from the binding, or when the box's own handler pushes its
    /// value out.
    /// </summary>
    private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = d as PasswordBox;

        // only handle this event when the property is attached to a PasswordBox
        // and when the BindPassword attached property has been set to true
        if (d == null || !GetBindPassword(d))
        {
            return;
        }

        // avoid recursive updating by ignoring the box's changed event
        box.PasswordChanged -= HandlePasswordChanged;

        // The handler is detached first because setting box.Password raises PasswordChanged, which
        // would set BoundPassword again.
        var newPassword = (string)e.NewValue;

        // When the change came from the box itself, it already holds this value, so it is not
        // written back.
        if (!GetUpdatingPassword(box))
        {
            box.Password = newPassword;
        }

        // update the handler to handle future changes to the password
        box.PasswordChanged += HandlePasswordChanged;
    }

    /// <summary>
    /// Removing the old subscription before adding a new one keeps at most one handler attached.
    /// </summary>
    private static void OnBindPasswordChanged(DependencyObject dp, DependencyPropertyChangedEventArgs e)
    {
        // when the BindPassword attached property is set on a PasswordBox,
        // start listening to its PasswordChanged event

        if (dp is not PasswordBox box)
        {
            return;
        }

        bool wasBound = (bool)(e.OldValue);
        bool needToBind = (bool)(e.NewValue);
         
        if (wasBound)
        {
            box.PasswordChanged -= HandlePasswordChanged;
        }

        if (needToBind)
        {
            box.PasswordChanged += HandlePasswordChanged;
        }
    }

    /// <summary>
    /// The flag is set around the write so OnBoundPasswordChanged does not push the same value back
    /// into the box.
    /// </summary>
    private static void HandlePasswordChanged(object sender, RoutedEventArgs e)
    {
        var box = sender as PasswordBox;
        
        // set a flag to indicate that we are updating the password
        SetUpdatingPassword(box, true);
        // push the new password into the BoundPassword property
        SetBoundPassword(box, box.Password);
        SetUpdatingPassword(box, false);
    }

    public static void SetBindPassword(DependencyObject dp, bool value)
    {
        dp.SetValue(BindPassword, value);
    }

    public static bool GetBindPassword(DependencyObject dp)
    {
        return (bool)dp.GetValue(BindPassword);
    }

    public static string GetBoundPassword(DependencyObject dp)
    {
        return (string)dp.GetValue(BoundPassword);
    }

    public static void SetBoundPassword(DependencyObject dp, string value)
    {
        dp.SetValue(BoundPassword, value);
    }

    private static bool GetUpdatingPassword(DependencyObject dp)
    {
        return (bool)dp.GetValue(UpdatingPassword);
    }

    private static void SetUpdatingPassword(DependencyObject dp, bool value)
    {
        dp.SetValue(UpdatingPassword, value);
    }
}
