using System.Text.Json;
using ValdaLio.Core;
using ValdaLio.Diagnostics;

namespace ValdaLio.Tests.Diagnostics;

public sealed class BreadcrumbsTests
{
    [Fact]
    public void AttemptsTagTheirMilestonesAndTheRingKeeps100()
    {
        var breadcrumbs = new ConnectionBreadcrumbs();
        var first = breadcrumbs.BeginAttempt();
        var second = breadcrumbs.BeginAttempt();
        second.Record(ConnectionMilestone.SshLogin);
        Assert.Equal([("1", ConnectionMilestone.Started), ("2", ConnectionMilestone.Started), ("2", ConnectionMilestone.SshLogin)],
            breadcrumbs.Snapshot().Select(c => (c.Attempt, c.Milestone)));

        for (var i = 0; i < 120; i++) first.Record(ConnectionMilestone.RfbNegotiation);
        first.SessionClosed(DisconnectReason.RemoteClosed);

        var snapshot = breadcrumbs.Snapshot();
        Assert.Equal(ConnectionBreadcrumbs.Capacity, snapshot.Length);
        Assert.Equal(ConnectionMilestone.SessionClosed, snapshot[^1].Milestone);
    }

    [Theory]
    [InlineData(ConnectionMilestone.Completed, ConnectOutcomeKind.Success, null, null, "info")]
    [InlineData(ConnectionMilestone.Completed, ConnectOutcomeKind.Cancelled, null, null, "info")]
    [InlineData(ConnectionMilestone.Completed, ConnectOutcomeKind.Refused, null, null, "error")]
    [InlineData(ConnectionMilestone.UnexpectedFailure, null, null, null, "error")]
    [InlineData(ConnectionMilestone.SshLogin, null, "IOException", null, "error")]
    [InlineData(ConnectionMilestone.SessionClosed, null, null, DisconnectReason.None, "info")]
    [InlineData(ConnectionMilestone.SessionClosed, null, null, DisconnectReason.ConnectionLost, "error")]
    public void ErrorLevelMarksFailures(ConnectionMilestone milestone, ConnectOutcomeKind? outcome, string? exception,
        DisconnectReason? disconnect, string level)
    {
        var crumb = new ConnectionBreadcrumb(DateTimeOffset.UtcNow, milestone, "1", outcome,
            ExceptionType: exception, DisconnectReason: disconnect);

        Assert.Equal(level, JsonSerializer.SerializeToElement(crumb.ToSentry()).GetProperty("level").GetString());
    }
}
