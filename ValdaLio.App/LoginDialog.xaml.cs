using System.Windows;
using ValdaLio.Client;
using ValdaLio.Core;

namespace ValdaLio.App;

/// <summary>
/// The small username-and-password window shown before signing in to a host.
///
/// It states only what the user must do: find their credentials under Remote Access in the Customer Panel.
/// </summary>
public partial class LoginDialog : Window
{
    /// <summary>
    /// error carries the failure of the previous attempt. It is null on the first prompt, and the
    /// error lines then stay collapsed.
    /// </summary>
    public LoginDialog(string address, string userName, bool remember, ConnectionMessage? error = null)
    {
        InitializeComponent();

        Title = "Log in to " + address;
        HeadingText.Text = "Your login credentials can be found in the Customer Panel under Remote Access";

        // Pre-filled with the usual account name when none is known, and still editable.
        UserNameBox.Text = string.IsNullOrWhiteSpace(userName) ? "customer" : userName;
        // Remember is passed through as given, so the user's earlier choice reappears.
        RememberBox.IsChecked = remember;

        // When an earlier attempt failed, say why in the window.
        if (error is not null)
        {
            ErrorText.Text = error.DisplayTitle;
            ErrorText.Visibility = Visibility.Visible;
            ErrorAdvice.Text = error.Advice;
            ErrorAdvice.Visibility = Visibility.Visible;
        }

        Loaded += (_, _) =>
        {
            if (UserNameBox.Text.Length == 0)
            {
                UserNameBox.Focus();
            }
            else
            {
                // The username box is prefilled, so focus normally opens on the password.
                PasswordBox.Focus();
            }
        };
    }

    /// <summary>The username entered, trimmed.</summary>
    public string UserName => UserNameBox.Text.Trim();

    /// <summary>The password entered.</summary>
    public string Password => PasswordBox.Password;

    /// <summary>Whether the credentials should be remembered for this host.</summary>
    public bool Remember => RememberBox.IsChecked ?? false;

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        // A username is required, so an empty field is caught here rather than as a rejection afterwards.
        if (UserName.Length == 0)
        {
            // The same code and wording as in EditConnectionDialog, so both windows report a
            // missing username identically.
            ErrorText.Text = SupportErrors.Format("ERR056", ConnectionMessages.EmptyUserName);
            ErrorText.Visibility = Visibility.Visible;
            // Advice left over from an earlier failed attempt is hidden so it doesn't sit under an
            // unrelated message.
            ErrorAdvice.Visibility = Visibility.Collapsed;
            UserNameBox.Focus();
            return;
        }

        // Only the username is validated. An empty password is passed on to the host.
        DialogResult = true;
    }
}
