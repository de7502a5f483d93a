using Sentry;
using Sentry.Protocol;
using ValdaLio.Core;
using ValdaLio.Diagnostics;

namespace ValdaLio.Tests.Diagnostics;

[CollectionDefinition("Crash reporting", DisableParallelization = true)]
public sealed class CrashReportingCollection;

[Collection("Crash reporting")]
public sealed class CrashReportingTests : IDisposable
{
    private const string Override = "VALDALIO_DISABLE_CRASH_REPORTS";
    private readonly Func<SentryOptions, IDisposable> _initialize = CrashReporting.Initialize;
    private readonly string? _override = Environment.GetEnvironmentVariable(Override);
    private readonly List<SentryOptions> _started = [];
    private int _stopped;

    public CrashReportingTests()
    {
        CrashReporting.Stop();
        Environment.SetEnvironmentVariable(Override, null);
        CrashReporting.Initialize = options =>
        {
            _started.Add(options);
            return new Stopper(() => _stopped++);
        };
    }

    public void Dispose()
    {
        CrashReporting.Stop();
        CrashReporting.Initialize = _initialize;
        Environment.SetEnvironmentVariable(Override, _override);
    }

    [Theory]
    [InlineData(true, null, true)]
    [InlineData(true, "1", false)]
    [InlineData(false, null, false)]
    public void ApplyFollowsConsentAndOverride(bool consented, string? disable, bool enabled)
    {
        CrashReporting.Apply(true);
        Environment.SetEnvironmentVariable(Override, disable);

        CrashReporting.Apply(consented);

        Assert.Equal(enabled, CrashReporting.IsEnabled);
        Assert.Equal((1, enabled ? 0 : 1), (_started.Count, _stopped));
    }

    [Fact]
    public void SanitizeDropsEventsWithoutExceptions() =>
        Assert.Null(CrashReporting.Sanitize(new SentryEvent { Message = "hello" }));

    [Theory]
    [InlineData(null)]
    [InlineData("macos-backend")]
    public void SanitizeRedactsAndStripsForBackend(string? component)
    {
        PasswordRedactor.Register("crash-pw-5");
        ConnectionBreadcrumbs.Default.BeginAttempt();
        var original = new SentryEvent
        {
            SentryExceptions = [new SentryException { Type = "System.IO.IOException", Value = "lost crash-pw-5" }],
            User = new SentryUser { Email = "alice@example.com" },
        };
        original.SetExtra("secret", "crash-pw-5");

        var sanitized = CrashReporting.Sanitize(original, component)!;

        var error = Assert.Single(sanitized.SentryExceptions!);
        Assert.Equal("System.IO.IOException", error.Type);
        Assert.Empty(sanitized.Extra);
        Assert.Null(sanitized.User.Email);
        if (component is null)
        {
            Assert.Equal("lost [redacted]", error.Value);
            Assert.Equal("Started", sanitized.Breadcrumbs.Last().Message);
        }
        else
        {
            Assert.Null(error.Value);
            Assert.Empty(sanitized.Breadcrumbs);
            Assert.Equal(component, sanitized.Tags["component"]);
        }
    }

    private sealed class Stopper(Action stop) : IDisposable
    {
        public void Dispose() => stop();
    }
}
