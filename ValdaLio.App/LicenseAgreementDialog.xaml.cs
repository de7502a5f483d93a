using System.IO;
using System.Reflection;
using System.Windows;
using ValdaLio.Core;

namespace ValdaLio.App;

/// <summary>
/// Asks the user to accept the license agreement before ValdaLio is first used.
///
/// The agreement is the same text that ships in `LICENSE-AGREEMENT.txt`, compiled in as an assembly resource
/// so the agreement the user agreed to is the one in this build.
/// </summary>
public partial class LicenseAgreementDialog : Window
{
    /// <summary>What the error-reporting option means, in the words this product uses everywhere.</summary>
    public const string ErrorReportingExplanation =
        "If ValdaLio crashes or hits an unexpected error, it sends the error message and where in " +
        "ValdaLio it happened, with passwords removed. Account names, files and screen contents are never " +
        "included. You can change this later in Settings.";

    private readonly string _agreement;
    private readonly LicenseAcceptanceStore _acceptance;
    private readonly ErrorReportingConsentStore _consent;

    /// <summary>Reads the license agreement that was compiled into this build.</summary>
    public static string ReadAgreement()
    {
        // The resource is embedded under a fixed logical name.
        using Stream stream = typeof(LicenseAgreementDialog).Assembly.GetManifestResourceStream("ValdaLio.LicenseAgreement")
            ?? throw new InvalidOperationException("The license agreement is missing from the application.");
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The agreement is displayed and is also the exact text recorded as accepted.
    /// </summary>
    public LicenseAgreementDialog(string agreement, LicenseAcceptanceStore acceptance, ErrorReportingConsentStore consent)
    {
        InitializeComponent();
        _agreement = agreement;
        _acceptance = acceptance;
        _consent = consent;
        AgreementText.Text = agreement;
        ErrorReportingText.Text = ErrorReportingExplanation;
        // A consent never saved loads as null and shows unchecked.
        ErrorReportingCheckBox.IsChecked = consent.Load() ?? false;

        Loaded += (_, _) => AgreementText.Focus();
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        // This repeats the button's binding, so acceptance is never stored while the box is
        // unchecked.
        if (AcceptCheckBox.IsChecked != true)
        {
            return;
        }

        try
        {
            // Consent is saved before acceptance. If either save throws, acceptance is not
            // recorded, and a retry saves both again.
            _consent.Save(ErrorReportingCheckBox.IsChecked == true);
            _acceptance.Accept(_agreement);
            DialogResult = true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Only storage failures are caught. The dialog stays open so the user can retry or
            // exit, and other exceptions propagate.
            ErrorText.Text = SupportErrors.Format("ERR064",
                "ValdaLio couldn't save your acceptance. Check that your Windows profile is writable and try again.");
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
