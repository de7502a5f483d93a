using System.Net;
using ValdaLio.Core;
using ValdaLio.Diagnostics;
using ValdaLio.Protocols.Oak;

namespace ValdaLio.Tests.Core;

public sealed class ConnectionOrchestratorTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly PinStore _pins;
    private readonly Doubles _doubles = new();
    private static readonly ConnectionTarget Target = new("mac.local");
    private static readonly Credentials Login = new("alice", "orchestrator-pw");

    public ConnectionOrchestratorTests() => _pins = new PinStore(Path.Combine(_dir, "pins.json"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    private Task<SessionResult> Connect(IMacSetup? setup = null, IConnectionDiagnostics? diagnostics = null) =>
        new ConnectionOrchestrator(new OakSessionProvider(), _doubles, _doubles.Ssh, _doubles.Direct, _pins, _doubles,
                setup, diagnostics)
            .ConnectAsync(Target, Login, null, CancellationToken.None);

    [Fact]
    public async Task RejectedDestinationAsksDowngradeAndDeclinedIsCancelled()
    {
        _doubles.Verdict = new DestinationVerdict(false, true, "blocked");
        var breadcrumbs = new ConnectionBreadcrumbs();

        var result = await Connect(diagnostics: breadcrumbs.BeginAttempt());

        Assert.Equal(ConnectOutcomeKind.Cancelled, result.Outcome.Kind);
        Assert.Equal(["mac.local"], _doubles.Verified);
        var asked = Assert.Single(_doubles.Downgrades);
        Assert.Equal(new DowngradeRequest("mac.local", null,
            ConnectOutcome.Fail(ConnectOutcomeKind.NotEligible, ConnectReason.DestinationRejected, "blocked")), asked);
        Assert.Empty(_doubles.Ssh.Targets);
        Assert.Empty(_doubles.Direct.Targets);
        var crumbs = breadcrumbs.Snapshot();
        Assert.Equal([ConnectionMilestone.Started, ConnectionMilestone.DestinationVerification,
            ConnectionMilestone.DestinationVerification], crumbs.Select(c => c.Milestone));
        Assert.Equal((ConnectOutcomeKind.NotEligible, ConnectReason.DestinationRejected),
            (crumbs[2].Outcome, crumbs[2].Reason));
    }

    [Fact]
    public async Task AcceptedDowngradeConnectsDirectAndRaisesPin()
    {
        _doubles.Verdict = new DestinationVerdict(false, false);
        _doubles.Accept = true;
        _doubles.Direct.Results.Enqueue(new SessionResult(ConnectOutcome.Success(), new FakeSession(SecurityLevel.Plaintext)));

        var result = await Connect();

        Assert.Equal(ScreenSharingRoute.Direct, result.Route);
        Assert.NotNull(result.Session);
        Assert.Equal(ConnectReason.VerificationUnavailable, Assert.Single(_doubles.Downgrades).Failure.Reason);
        Assert.Equal(Target, Assert.Single(_doubles.Direct.Targets));
        Assert.Equal(SecurityLevel.Plaintext, _pins.Get("MAC.local"));
    }

    [Fact]
    public async Task ApprovedDestinationTunnelsToVerdictAddress()
    {
        _doubles.Verdict = new DestinationVerdict(true, false, Address: IPAddress.Parse("127.0.0.2"));
        _doubles.Ssh.Results.Enqueue(new SessionResult(ConnectOutcome.Success(), new FakeSession(SecurityLevel.EndToEnd)));

        var result = await Connect();

        Assert.NotNull(result.Session);
        Assert.Equal(Target with { Address = IPAddress.Parse("127.0.0.2") }, Assert.Single(_doubles.Ssh.Targets));
        Assert.Empty(_doubles.Downgrades);
        Assert.Equal(SecurityLevel.EndToEnd, _pins.Get("mac.local"));
    }

    [Theory]
    [InlineData(ConnectStage.Transport, ConnectOutcomeKind.Unreachable, true)]
    [InlineData(ConnectStage.ScreenSharing, ConnectOutcomeKind.Unreachable, false)]
    [InlineData(ConnectStage.Transport, ConnectOutcomeKind.AuthFailed, false)]
    public async Task TunnelFailureFallsBackToRequestedTargetOnlyAtTransport(
        ConnectStage stage, ConnectOutcomeKind kind, bool fallsBack)
    {
        _doubles.Verdict = new DestinationVerdict(true, false, Address: IPAddress.Loopback);
        _doubles.Accept = true;
        var failure = new SessionResult(ConnectOutcome.Fail(kind), null, stage);
        _doubles.Ssh.Results.Enqueue(failure);
        _doubles.Direct.Results.Enqueue(new SessionResult(ConnectOutcome.Fail(ConnectOutcomeKind.Refused)));

        var result = await Connect();

        if (fallsBack)
        {
            Assert.Equal(Target, Assert.Single(_doubles.Direct.Targets));
            Assert.Equal(kind, Assert.Single(_doubles.Downgrades).Failure.Kind);
            Assert.Equal(ScreenSharingRoute.Direct, result.Route);
        }
        else
        {
            Assert.Same(failure, result);
            Assert.Empty(_doubles.Downgrades);
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task LockedUnlocksAndRetriesOnceOnlyWithSetup(bool withSetup)
    {
        _doubles.Verdict = new DestinationVerdict(true, false);
        _doubles.Ssh.Results.Enqueue(new SessionResult(ConnectOutcome.Fail(ConnectOutcomeKind.Locked)));
        _doubles.Ssh.Results.Enqueue(new SessionResult(ConnectOutcome.Success(), new FakeSession(SecurityLevel.SshTunnel)));

        var result = await Connect(withSetup ? _doubles : null);

        Assert.Equal(withSetup ? ConnectOutcomeKind.Success : ConnectOutcomeKind.Locked, result.Outcome.Kind);
        Assert.Equal(withSetup ? 2 : 1, _doubles.Ssh.Targets.Count);
        Assert.Equal(withSetup ? 1 : 0, _doubles.Unlocks);
    }

    [Fact]
    public async Task PlaintextPinSkipsDowngradeQuestion()
    {
        _pins.Raise("mac.local", SecurityLevel.Plaintext);
        _doubles.Verdict = new DestinationVerdict(false, true);
        _doubles.Direct.Results.Enqueue(new SessionResult(ConnectOutcome.Fail(ConnectOutcomeKind.Refused)));

        var result = await Connect();

        Assert.Empty(_doubles.Downgrades);
        Assert.Equal((ConnectOutcomeKind.Refused, ScreenSharingRoute.Direct), (result.Outcome.Kind, result.Route));
    }

    private sealed class Provider : ISessionProvider
    {
        public Queue<SessionResult> Results { get; } = new();
        public List<ConnectionTarget> Targets { get; } = [];
        public string Name => "double";

        public Task<SessionResult> TryConnectAsync(ConnectionTarget target, Credentials credentials,
            CancellationToken cancellationToken)
        {
            Targets.Add(target);
            return Task.FromResult(Results.Dequeue());
        }
    }

    private sealed class Doubles : IDestinationVerifier, IConnectionPrompts, IMacSetup
    {
        public Provider Ssh { get; } = new();
        public Provider Direct { get; } = new();
        public DestinationVerdict Verdict { get; set; } = new(false, false);
        public bool Accept { get; set; }
        public List<string> Verified { get; } = [];
        public List<DowngradeRequest> Downgrades { get; } = [];
        public int Unlocks { get; private set; }

        public Task<DestinationVerdict> VerifyAsync(string host, CancellationToken cancellationToken)
        {
            Verified.Add(host);
            return Task.FromResult(Verdict);
        }

        public Task<bool> ConfirmDowngradeAsync(DowngradeRequest request, CancellationToken cancellationToken)
        {
            Downgrades.Add(request);
            return Task.FromResult(Accept);
        }

        public Task<bool> ConfirmUnlockAsync(string host, CancellationToken cancellationToken) => Task.FromResult(true);

        public Task<ConnectOutcome> UnlockAsync(ConnectionTarget target, Credentials credentials,
            IProgress<string>? progress, CancellationToken cancellationToken)
        {
            Unlocks++;
            return Task.FromResult(ConnectOutcome.Success());
        }
    }

    private sealed class FakeSession(SecurityLevel security) : IRemoteSession
    {
        public SecurityLevel Security => security;
        public string? DesktopName => null;
        public string? ServerDescription => null;
        public Framebuffer? Framebuffer => null;
        public CursorShape? Cursor => null;
        public IRemoteClipboard? Clipboard => null;
        public event EventHandler? FramebufferChanged { add { } remove { } }
        public event EventHandler? CursorChanged { add { } remove { } }
        public event EventHandler<SessionClosedEventArgs>? Closed { add { } remove { } }
        public void Start() { }
        public void SendPointer(int x, int y, PointerButtons buttons) { }
        public void SendKey(uint keysym, bool pressed) { }
        public SessionStatistics GetStatistics() => throw new NotSupportedException();
        public ValueTask DisposeAsync() => default;
    }
}
