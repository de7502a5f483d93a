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
    /// Never opens a session; every call fails at once with Unsupported.
    /// </summary>
    public Task<SessionResult> TryConnectAsync(
        ConnectionTarget target,
        Credentials credentials,
        CancellationToken cancellationToken)
    {
        // Completes synchronously without touching target, credentials or the token, so
        // cancellation is never observed; the session is null and the stage stays at protocol
        // resolution.
        return Task.FromResult(new SessionResult(
            ConnectOutcome.Fail(ConnectOutcomeKind.Unsupported, "OakHost protocol is not implemented yet"),
            session: null,
            stage: ConnectStage.ResolvingProtocol,
            route: ScreenSharingRoute.LocalOakHostSession));
    }
}
