using System.Windows;
using System.Windows.Controls;
using ValdaLio.Client;
using ValdaLio.Core;

namespace ValdaLio.App;

/// <summary>
/// Tells the user why a secure connection failed and asks whether to retry over something weaker.
///
/// This decision exists because silently downgrading would hide a real change, and continuing without
/// encryption is the easiest way to never learn about it.
/// </summary>
public partial class DowngradeDialog : Window
{
    /// <summary>
    /// Pinned set to null or SecurityLevel.Plaintext gets only the general warning. Any other value is
    /// named in the warning as the level this host had before.
    /// </summary>
    public DowngradeDialog(DowngradeRequest request)
    {
        InitializeComponent();

        // Name the right method. An encryption failure is about certificates, not about sign-in, and
        // "use another means of sign-in" would tell the user about a problem they don't have.
        if (request.Failure.Kind == ConnectOutcomeKind.SecurityFailure)
        {
            // Caption and heading change together so the window title and the first line agree,
            // and the button is renamed to match.
            Title = TitleText.Text = "Connect using standard VNC instead?";
            ConnectButton.Content = "Connect using standard VNC";
        }

        ConnectionMessage message = ConnectionMessages.DescribeDowngrade(request);
        ReasonText.Text = message.DisplayTitle;
        AdviceText.Text = message.Advice;
        // Advice can be empty. Collapsing it removes its 8-unit top margin, which would otherwise
        // leave a gap.
        AdviceText.Visibility = message.Advice.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Say what it costs, and only to someone who had something to lose. For a host never connected to
        // securely there is nothing to compare with, so only the general warning is shown.
        ExplanationText.Text = request.Pinned switch
        {
            null or SecurityLevel.Plaintext => "Without encryption, your screen and keystrokes can be read by others on the network. Only continue on a network you trust.",
            var previous => $"You connected to this Mac with {Describe(previous.Value)} before. Without encryption, your screen and keystrokes can be read by others on the network.",
        };

        // Focus starts on cancel.
        Loaded += (_, _) => CancelButton.Focus();
    }

    private void ConnectWithoutEncryption_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the window. Cancel is IsCancel, so it returns false with no
        // handler.
        DialogResult = true;
    }

    /// <summary>
    /// Every level except EndToEnd is described as SSH. Plaintext never reaches here because the switch
    /// handles it first.
    /// </summary>
    private static string Describe(SecurityLevel level) =>
        level == SecurityLevel.EndToEnd ? "end-to-end encryption" : "SSH encryption";
}
