/*
 * Turns crash reporting on or off under a lock, based on consent and an environment variable, and
 * configures Sentry with most automatic collection disabled. Each outgoing event passes through a
 * before-send hook that rebuilds it from a fixed set of fields and drops events that carry no
 * exceptions. For the "macos-backend" component, exception messages and connection breadcrumbs are
 * left out and a component tag is added. Apply must have started the SDK before the report methods
 * send anything, because they return early while no handle is held.
 */
namespace ValdaLio.Diagnostics;

using System.Reflection;
using System.Text.Json;
using ValdaLio.Core;
using Sentry;

/// <summary>Privacy-preserving Sentry setup for crash reports.</summary>
public static class CrashReporting
{
    public const string Dsn =
        "https://examplePublicKey@o0.ingest.sentry.io/0";

    private static readonly TimeSpan ShutdownTimeout = TimeSpan.FromSeconds(2);
    private static readonly string Release =
        "ValdaLio@" + typeof(CrashReporting).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
    private const string EnvironmentName = "production";
    private static readonly Lock Gate = new();
    private static IDisposable? _sdk;

    /// <summary>
    /// Replaceable initializer that defaults to SentrySdk.Init; the handle it returns is what
    /// StopLocked later disposes.
    /// </summary>
    internal static Func<SentryOptions, IDisposable> Initialize { get; set; } = SentrySdk.Init;

    public static bool IsEnabled { get { lock (Gate) return _sdk is not null; } }

    /// <summary>Applies the local consent toggle.</summary>
    public static void Apply(bool consented, string? component = null)
    {
        lock (Gate)
        {
            // Declined consent, or the variable set to exactly "1", tears down any running SDK, so
            // a later consenting Apply can start it again.
            if (!consented || Environment.GetEnvironmentVariable("VALDALIO_DISABLE_CRASH_REPORTS") == "1") { StopLocked(); return; }
            if (_sdk is not null) return; // Already running
            try {
                // If initialization throws, the handle stays null and reporting silently remains
                // off.
                _sdk = Initialize(CreateOptions(component));
            } catch { _sdk = null; }
        }
    }
    public static void Stop() { lock (Gate) StopLocked(); }

    private static void StopLocked() {
        // The field is cleared before Dispose runs, so IsEnabled reads false even when disposal
        // throws.
        var sdk = _sdk;
        _sdk = null;
        try { sdk?.Dispose(); } catch { }
    }

    public static void ReportFatal(Exception exception)
    {
        if (!IsEnabled) return;
        try
        {
            SentrySdk.CaptureEvent(new SentryEvent(exception) { Level = SentryLevel.Fatal });
            // Blocks for up to ShutdownTimeout so the fatal event has a chance to leave before the
            // process ends; unexpected errors are only queued.
            SentrySdk.FlushAsync(ShutdownTimeout).GetAwaiter().GetResult();
        }
        catch { }
    }

    public static void ReportUnexpected(Exception exception)
    {
        if (!IsEnabled) return;
        try { SentrySdk.CaptureEvent(new SentryEvent(exception) { Level = SentryLevel.Error }); }
        catch { }
    }

    internal static SentryOptions CreateOptions(string? component = null)
    {
        var options = new SentryOptions
        {
            Dsn = Dsn,
            Release = Release,
            Environment = EnvironmentName,
            IsGlobalModeEnabled = true,
            SendDefaultPii = false,
            IsEnvironmentUser = false,
            AutoSessionTracking = false,
            TracesSampleRate = 0,
            CaptureFailedRequests = false,
            EnableLogs = false,
            MaxBreadcrumbs = 0,
            MaxAttachmentSize = 0,
            ReportAssembliesMode = ReportAssembliesMode.None,
            SendClientReports = false,
            CacheDirectoryPath = null,
            ShutdownTimeout = ShutdownTimeout
        };
        options.DisableDiagnosticSourceIntegration();
        options.DisableSystemDiagnosticsMetricsIntegration();
        options.SetBeforeSendMetric(_ => null);
        options.SetBeforeSendTransaction(_ => null);
        // Any exception while sanitizing drops the event rather than letting the unsanitized
        // original through.
        options.SetBeforeSend(@event =>
        {
            try { return Sanitize(@event, component); } catch { return null; }
        });
        return options;
    }

    internal static SentryEvent? Sanitize(SentryEvent original, string? component = null)
    {
        var errors = original.SentryExceptions?.ToArray();
        if (errors is not { Length: > 0 }) return null; // Ignore messages/logs
        // macos-backend gets no breadcrumbs; for other components an empty snapshot becomes null
        // in the payload below.
        var crumbs = component == "macos-backend"
            ? null
            : ConnectionBreadcrumbs.Default.Snapshot().Select(crumb => crumb.ToSentry()).ToArray();
        // Rebuilding through anonymous-object JSON keeps only the listed fields, so user data,
        // contexts, extras and frame file names from the original event are never copied.
        var json = JsonSerializer.SerializeToElement(new
        {
            event_id = original.EventId.ToString(),
            timestamp = original.Timestamp,
            platform = "csharp",
            level = (original.Level ?? SentryLevel.Error).ToString().ToLowerInvariant(),
            release = Release,
            environment = EnvironmentName,
            breadcrumbs = crumbs is { Length: > 0 } ? crumbs : null,
            tags = component == "macos-backend"
                ? new Dictionary<string, string> { ["component"] = "macos-backend" }
                : null,
            exception = new
            {
                values = errors.Select(error => new
                {
                    type = error.Type,
                    module = error.Module,
                    value = component == "macos-backend" ? null : PasswordRedactor.Redact(error.Value),
                    mechanism = new
                    {
                        type = "generic",
                        handled = original.Level == SentryLevel.Fatal ? false : error.Mechanism?.Handled
                    },
                    stacktrace = new
                    {
                        frames = error.Stacktrace?.Frames.Select(frame => new
                        {
                            module = frame.Module,
                            function = frame.Function,
                            lineno = frame.LineNumber,
                            colno = frame.ColumnNumber,
                            in_app = frame.InApp
                        }).ToArray() ?? []
                    }
                }).ToArray()
            }
        });
        return SentryEvent.FromJson(json);
    }

}
