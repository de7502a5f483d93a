/*
 * Bundles a connect outcome with an optional session; stage and route default to Transport and
 * SshTunnel.
 */
namespace ValdaLio.Core;

public sealed record SessionResult(
    ConnectOutcome Outcome,
    IRemoteSession? Session = null,
    ConnectStage Stage = ConnectStage.Transport,
    ScreenSharingRoute Route = ScreenSharingRoute.SshTunnel);
