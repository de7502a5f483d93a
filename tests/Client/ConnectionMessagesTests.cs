using ValdaLio.Client;
using ValdaLio.Core;

namespace ValdaLio.Tests.Client;

public sealed class ConnectionMessagesTests
{
    private static readonly ConnectionContext Context = new("mac.local");

    /// <summary>
    /// Registered before any test here runs, so the texts below that contain this password come
    /// back with "[redacted]".
    /// </summary>
    static ConnectionMessagesTests() => PasswordRedactor.Register("messages-pw-7");

    /// <summary>
    /// The reason decides first: HostNotFound gives ERR001 whatever the stage or route. Cancelled
    /// and successful outcomes give no message at all.
    /// </summary>
    [Theory]
    [InlineData(ConnectOutcomeKind.AuthFailed, ConnectReason.HostNotFound, ConnectStage.ScreenSharing, ScreenSharingRoute.Direct, "ERR001")]
    [InlineData(ConnectOutcomeKind.AuthFailed, ConnectReason.Unspecified, ConnectStage.ScreenSharing, ScreenSharingRoute.SshTunnel, "ERR026")]
    [InlineData(ConnectOutcomeKind.AuthFailed, ConnectReason.Unspecified, ConnectStage.Transport, ScreenSharingRoute.SshTunnel, "ERR027")]
    [InlineData(ConnectOutcomeKind.Timeout, ConnectReason.Unspecified, ConnectStage.ScreenSharing, ScreenSharingRoute.Direct, "ERR030")]
    [InlineData(ConnectOutcomeKind.Timeout, ConnectReason.Unspecified, ConnectStage.Transport, ScreenSharingRoute.Direct, "ERR031")]
    [InlineData(ConnectOutcomeKind.Timeout, ConnectReason.Unspecified, ConnectStage.Transport, ScreenSharingRoute.SshTunnel, "ERR032")]
    [InlineData(ConnectOutcomeKind.Cancelled, ConnectReason.HostNotFound, ConnectStage.Transport, ScreenSharingRoute.SshTunnel, null)]
    [InlineData(ConnectOutcomeKind.Success, ConnectReason.Unspecified, ConnectStage.Transport, ScreenSharingRoute.SshTunnel, null)]
    public void DescribePicksCodeByReasonThenStageThenRoute(
        ConnectOutcomeKind kind, ConnectReason reason, ConnectStage stage, ScreenSharingRoute route, string? code)
    {
        var message = ConnectionMessages.Describe(ConnectOutcome.Fail(kind, reason), Context, stage, route);

        Assert.Equal(code, message?.Code);
    }

    /// <summary>
    /// The first row is trimmed and cut at the newline. Whitespace-only detail gives null. A
    /// HostNotFound reason hides the detail.
    /// </summary>
    [Theory]
    [InlineData(ConnectReason.Unspecified, " first messages-pw-7 line \nsecond", "first [redacted] line")]
    [InlineData(ConnectReason.Unspecified, " \n ", null)]
    [InlineData(ConnectReason.HostNotFound, "shown only where useful", null)]
    public void DetailKeepsFirstRedactedLine(ConnectReason reason, string detail, string? expected)
    {
        // Built directly, so the outcome's own redaction doesn't hide that Describe redacts.
        var outcome = new ConnectOutcome(ConnectOutcomeKind.Unreachable, detail, reason);

        Assert.Equal(expected, ConnectionMessages.Describe(outcome, Context)!.Details);
    }

    [Fact]
    public void LongDetailIsCutAt300Characters()
    {
        var outcome = ConnectOutcome.Fail(ConnectOutcomeKind.Unreachable, new string('x', 450));

        // The result is 300 characters plus the ellipsis, 301 in all, for a 450-character detail.
        Assert.Equal(new string('x', 300) + "…", ConnectionMessages.Describe(outcome, Context)!.Details);
    }

    [Fact]
    public void DescribeDowngradeFallsBackWhenFailureHasNoMessage()
    {
        var failure = ConnectOutcome.Fail(ConnectOutcomeKind.NotEligible, ConnectReason.DestinationRejected);

        Assert.Equal("ERR017", ConnectionMessages.DescribeDowngrade(new("mac.local", null, failure)).Code);
        // A successful outcome carries no message, so the generic ERR035 is used with empty
        // advice.
        var fallback = ConnectionMessages.DescribeDowngrade(new("mac.local", null, ConnectOutcome.Success()));
        Assert.Equal(("ERR035", "", "[ERR035] Could not establish a secure connection to mac.local."),
            (fallback.Code, fallback.Advice, fallback.DisplayTitle));
    }

    [Theory]
    [InlineData(null, DisconnectReason.ConnectionLost, null, null)]
    [InlineData("reset messages-pw-7", DisconnectReason.ConnectionLost, "ERR043", "reset [redacted]")]
    [InlineData("gone", DisconnectReason.RemoteClosed, "ERR042", null)]
    [InlineData("boom", DisconnectReason.Unexpected, "ERR054", "boom")]
    public void DescribeDisconnect(string? error, DisconnectReason reason, string? code, string? details)
    {
        var message = ConnectionMessages.DescribeDisconnect(new SessionClosedEventArgs(error, reason), "mac.local");

        Assert.Equal((code, details), (message?.Code, message?.Details));
    }

    [Theory]
    [InlineData(ConnectReason.HostKeyDeclined, "Not connected because this Mac was not trusted.")]
    [InlineData(ConnectReason.Unspecified, "Connection cancelled.")]
    public void CancelledStatus(ConnectReason reason, string expected) =>
        Assert.Equal(expected, ConnectionMessages.CancelledStatus(ConnectOutcome.Fail(ConnectOutcomeKind.Cancelled, reason)));

    [Theory]
    [InlineData("", true)]
    [InlineData("12345678e\u0301", true)]
    [InlineData("123456789\U0001F600", false)]
    public void PasswordWarningCountsTextElements(string password, bool warns) =>
        Assert.Equal(warns, ConnectionMessages.PasswordWarning(password)?.StartsWith("[ERR087]") == true);
}
