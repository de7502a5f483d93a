using System.Windows;
using System.Windows.Threading;
using ValdaLio.Core;
using ValdaLio.Diagnostics;
using Velopack;

namespace ValdaLio.App;

/// <summary>
/// The program's start: the license gate, crash reporting as the user agreed, an update downloaded
/// earlier, then the main window and the background update checks.
/// </summary>
public partial class App : Application
{
    [STAThread]
    public static void Main()
    {
        // Velopack starts the program with its own arguments while it installs, updates or removes
        // it, and Run exits at once for those. Updater installs downloaded updates itself, so
        // Velopack's own apply at startup is off.
        VelopackApp.Build().SetAutoApplyOnStartup(false).Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    private void App_Startup(object sender, StartupEventArgs e)
    {
        // Nothing else starts before the agreement is accepted; Exit or closing the dialog ends
        // the program. ShutdownMode is explicit until the main window exists, so the dialog
        // closing does not end it.
        string agreement = LicenseAgreementDialog.ReadAgreement();
        var acceptance = LicenseAcceptanceStore.CreateDefault();
        var consent = ErrorReportingConsentStore.CreateDefault();
        if (!acceptance.HasAccepted(agreement)
            && new LicenseAgreementDialog(agreement, acceptance, consent).ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        CrashReporting.Apply(consent.Load() == true);
        var updater = new Updater();
        // The link given on the command line is passed to the relaunch, so it still opens after
        // an update installs here.
        string link = e.Args.Length > 0 ? e.Args[0] : "";
        updater.InstallPendingAtStartup(link);

        // The default theme, System, follows Windows from the main window on.
        Appearance.Apply(Appearance.Current);
        var window = new MainWindow(updater);
        MainWindow = window;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
        updater.Start();
        if (link.Length > 0) window.OpenLink(link);
    }

    private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) =>
        CrashReporting.ReportFatal(e.Exception);
}
