using System.IO;
using System.Windows;

namespace ValdaLio.App;

/// <summary>Shows the licenses and notices for ValdaLio and the third-party software it is built on.</summary>
public partial class LicensesDialog : Window
{
    public LicensesDialog()
    {
        InitializeComponent();
        try
        {
            // The notices are read from the install folder rather than embedded. A missing folder
            // or file is an IOException and gets the reinstall message.
            NoticesText.Text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt"));
        }
        catch (IOException)
        {
            NoticesText.Text = "The bundled third-party notices are missing. Reinstall ValdaLio to restore them.";
        }
        catch (UnauthorizedAccessException)
        {
            NoticesText.Text = "ValdaLio could not read the bundled third-party notices. Check access to the installation folder.";
        }
    }
}
