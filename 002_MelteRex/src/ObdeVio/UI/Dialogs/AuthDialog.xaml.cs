/*
 * Collects an email and a password and closes with DialogResult true on sign-in, false on cancel,
 * or, on Enter, true only when both fields hold text. The password lives in two controls: the
 * masked passwordBox and the plain hiddenPassword text box. The two change handlers copy it each
 * way, and the equality checks in both stop the copies from bouncing back and forth. The Eye
 * button swaps which of the two is shown. Empty fields show cue brushes taken from the window's
 * resources.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Input;

using MelteRex.UI.Dialogs;

namespace ObdeVio.UI.Dialogs;
public partial class AuthDialog : Window
{
    #region Constructors 
    public AuthDialog()
    {
        InitializeComponent();
    }
    #endregion

    #region Eventhandlers

    /// <summary>
    /// Setting DialogResult closes a window opened with ShowDialog, and the caller reads true from
    /// it.
    /// </summary>
    private void buttonSignin_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void TextChanged(object sender, RoutedEventArgs e)
    {
        // Sign-in needs both fields non-empty; for example, email "a" with an empty password
        // leaves the button disabled.
        if (passwordBox.Password.Length > 0 && textBoxEmail.Text.Length > 0)
        {
            buttonSignin.IsEnabled = true;
        }
        else
        {
            buttonSignin.IsEnabled = false;
        }

        if (textBoxEmail.Text.Length > 0)
        {
            // A null background drops the cue brush once text exists, and an empty box shows
            // CueBannerBrush again.
            textBoxEmail.Background = null;
        }
        else
        {
            textBoxEmail.Background = (System.Windows.Media.Brush)Resources["CueBannerBrush"];
        }
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void hiddenPassword_TextChanged(object sender, RoutedEventArgs e)
    {
        // Equal values mean this change came from passwordBox_PasswordChanged copying in, so
        // returning here ends the round trip.
        if (passwordBox.Password == hiddenPassword.Text)
        {
            return;
        }

        // The eye only shows while both controls hold text.
        if (passwordBox.Password.Length > 0 && hiddenPassword.Text.Length > 0)
        {
            Eye.Visibility = Visibility.Visible;
        }
        else
        {
            Eye.Visibility = Visibility.Hidden;
        }

        // Setting Password raises PasswordChanged, which then sees equal values, skips copying
        // back and updates the sign-in button and the password cue.
        passwordBox.Password = hiddenPassword.Text;
    }
    /// <summary>
    /// Update Signin button's state of on password field changed
    /// side effect: hidden password text box
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void passwordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        int passwordLength = passwordBox.Password.Length;

        // Copying only when the values differ lets hiddenPassword_TextChanged see equal values and
        // return without writing back.
        if (passwordBox.Password != hiddenPassword.Text)
        {
            hiddenPassword.Text = passwordBox.Password;
        }

        if (passwordLength > 0 && textBoxEmail.Text.Length > 0)
        {
            buttonSignin.IsEnabled = true;
        }
        else
        {
            buttonSignin.IsEnabled = false;
        }

        if (passwordLength > 0 && hiddenPassword.Text.Length > 0)
        {
            Eye.Visibility = Visibility.Visible;
        }
        else
        {
            Eye.Visibility = Visibility.Hidden;
        }

        if (passwordLength > 0)
        {
            passwordBox.Background = null;
        }
        else
        {
            // An empty password shows the CuePasswordBrush1 cue, the same way the email box shows
            // its cue.
            passwordBox.Background = (System.Windows.Media.Brush)Resources["CuePasswordBrush1"];
        }
    }

    /// <summary>
    /// Each control flips on its own, so when exactly one is visible the two swap places.
    /// </summary>
    private void Eye_Click(object sender, RoutedEventArgs e)
    {
        passwordBox.Visibility = passwordBox.IsVisible ? Visibility.Hidden : Visibility.Visible;
        hiddenPassword.Visibility = hiddenPassword.IsVisible ? Visibility.Hidden : Visibility.Visible;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.Return)) return;

        // Enter always closes the window, but it reports true only when neither field is empty.
        DialogResult = passwordBox.Password != string.Empty && textBoxEmail.Text != string.Empty;

        Close();
    }
    #endregion
}
