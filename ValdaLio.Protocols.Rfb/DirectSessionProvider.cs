using ValdaLio.Core;

namespace ValdaLio.Protocols.Rfb;

/// <summary>
/// Opens a Screen Sharing session straight to the Mac's VNC port, without encryption.
/// </summary>
public sealed class DirectSessionProvider : ISessionProvider
{
    public string Name => "direct";

    public Task<SessionResult> TryConnectAsync(
        ConnectionTarget target,
        Credentials credentials,
        CancellationToken cancellationToken) =>
        RfbSessionOpener.OpenAsync(
            new ScreenSharingConnection(target.Endpoint, target.VncPort, ScreenSharingRoute.Direct),
            credentials, cancellationToken);
}
