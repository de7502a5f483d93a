using System.Windows;
using ValdaLio.Client;
using ValdaLio.Core;

namespace ValdaLio.App;

/// <summary>
/// Edits an existing saved connection: the sidebar label, the address and the username sign-ins go out as.
///
/// The address is editable because renaming - say, from an IP to a hostname - is the point of doing this
/// rather than deleting the entry and losing its password and host identity along the way.
/// </summary>
public partial class EditConnectionDialog : Window
{
    /// <summary>The edited address, in canonical spelling. Empty until saved.</summary>
    public string Address { get; private set; } = "";

    public EditConnectionDialog(string displayName, string address, string userName)
    {
        InitializeComponent();
        NameBox.Text = displayName;
        AddressBox.Text = address;
        UserNameBox.Text = userName;
        // Selecting all lets the first keystroke replace the whole label.
        Loaded += (_, _) => { NameBox.Focus(); NameBox.SelectAll(); };
    }

    /// <summary>The label to show in the sidebar. Whitespace keeps the address as the label.</summary>
    public string DisplayName => NameBox.Text;

    /// <summary>The username to send on sign-ins.</summary>
    public string UserName => UserNameBox.Text.Trim();

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Address errors are checked before username errors, and only one message is shown at a
        // time. The fields keep their text so it can be corrected.
        if (!HostAddress.TryParse(AddressBox.Text, out HostAddress? parsed))
        {
            ShowError(SupportErrors.Format("ERR055", HostAddress.FormatHint));
            AddressBox.Focus();
            return;
        }

        // UserName is trimmed, so a whitespace-only entry counts as empty.
        if (UserName.Length == 0)
        {
            ShowError(SupportErrors.Format("ERR056", ConnectionMessages.EmptyUserName));
            UserNameBox.Focus();
            return;
        }

        // Address is set only on a successful save, so it stays empty after a cancel. The parsed
        // form is stored rather than the typed text.
        Address = parsed!.ToString();
        DialogResult = true;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
