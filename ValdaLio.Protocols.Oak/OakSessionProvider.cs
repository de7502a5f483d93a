using System.Threading;
using System.Threading.Tasks;
using ValdaLio.Core;

namespace ValdaLio.Protocols.Oak;

/// <summary>
/// Oak session provider: reports connections through OakHost as unsupported.
/// </summary>
public sealed class OakSessionProvider : ISessionProvider
{
    public string Name => "OakHost";

    /// <summary>
    /// Never opens a session; every call fails at once with NotSupported.
    /// </summary>
    public Task<SessionResult> TryConnectAsync(
        ConnectionTarget target,
        Credentials credentials,
        CancellationToken cancellationToken)
    {
        // Completes synchronously without touching target, credentials or the token, so
        // cancellation is never observed; the session is null and the stage stays at the
        // transport.
        return Task.FromResult(new SessionResult(
            ConnectOutcome.Fail(ConnectOutcomeKind.NotSupported, "OakHost protocol is not implemented yet"),
            Session: null,
            Stage: ConnectStage.Transport,
            Route: ScreenSharingRoute.SshTunnel));
    }
}
