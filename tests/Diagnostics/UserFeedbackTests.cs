using System.Net;
using ValdaLio.Core;
using ValdaLio.Diagnostics;

namespace ValdaLio.Tests.Diagnostics;

public sealed class UserFeedbackTests
{
    [Theory]
    [InlineData(" ", "It froze.", "", "[ERR066]")]
    [InlineData("Frozen", "", "", "[ERR067]")]
    [InlineData("Frozen", "It froze.", "Alice <alice@example.com>", "[ERR068]")]
    [InlineData("Frozen", "It froze.", " alice@example.com ", null)]
    public void ValidateNamesTheUnusableField(string subject, string description, string email, string? code) =>
        Assert.Equal(code, UserFeedback.Validate(subject, description, email)?[..8]);

    [Fact]
    public async Task SendPostsEnvelopeThroughGivenClient()
    {
        var handler = new Recorder(HttpStatusCode.OK);
        var statistics = new StatisticsReport(1, DateTimeOffset.UnixEpoch, DisconnectReason.ConnectionLost, []);
        var breadcrumbs = new ConnectionBreadcrumbs();
        breadcrumbs.BeginAttempt().Complete(new SessionResult(ConnectOutcome.Fail(ConnectOutcomeKind.Refused)), "ERR028");

        await new UserFeedback(new HttpClient(handler)).SendAsync(" Frozen ", "It froze.", "alice@example.com", statistics,
            breadcrumbs: breadcrumbs.Snapshot());

        Assert.Equal(HttpMethod.Post, handler.Request!.Method);
        Assert.Contains("Frozen\\n\\nIt froze.", handler.Body);
        Assert.Contains("alice@example.com", handler.Body);
        Assert.Contains("session-statistics.json", handler.Body);
        Assert.Contains("\"Reason\":2", handler.Body);
        Assert.Contains("\"breadcrumbs\":[{", handler.Body);
        Assert.Contains("\"message\":\"Completed\"", handler.Body);
        Assert.Contains("\"support_code\":\"ERR028\"},\"category\":\"connection\"", handler.Body);
    }

    [Fact]
    public async Task SendThrowsOnNon2xx() =>
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            new UserFeedback(new HttpClient(new Recorder(HttpStatusCode.BadGateway))).SendAsync("Frozen", "It froze.", ""));

    private sealed class Recorder(HttpStatusCode status) : HttpMessageHandler
    {
        public HttpRequestMessage? Request { get; private set; }
        public string Body { get; private set; } = "";

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            Body = await request.Content!.ReadAsStringAsync(cancellationToken);
            return new HttpResponseMessage(status);
        }
    }
}
