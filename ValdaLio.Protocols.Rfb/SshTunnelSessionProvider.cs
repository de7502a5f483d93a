using System.Net.Sockets;
using Renci.SshNet;
using Renci.SshNet.Common;
using ValdaLio.Core;

namespace ValdaLio.Protocols.Rfb;

/// <summary>
/// Opens a Screen Sharing session through an SSH tunnel: SSH to the Mac with the user's
/// credentials, a local port forwarded to the Mac's own Screen Sharing, and the RFB steps over it.
/// </summary>
public sealed class SshTunnelSessionProvider(KnownHostsStore knownHosts) : ISessionProvider
{
    public string Name => "ssh";

    public async Task<SessionResult> TryConnectAsync(
        ConnectionTarget target,
        Credentials credentials,
        CancellationToken cancellationToken)
    {
        var tunnel = await OpenTunnelAsync(target, credentials, cancellationToken);
        if (tunnel.Connection is null)
            return new SessionResult(tunnel.Outcome);

        var result = await RfbSessionOpener.OpenAsync(tunnel.Connection, credentials, cancellationToken);
        // SSH.NET closes a forwarded connection the Mac could not complete without an error of its
        // own, so a forward that failed shows as the connection closing before Screen Sharing spoke.
        return result.Outcome.Reason == ConnectReason.ConnectionClosed && result.Stage == ConnectStage.Transport
            ? new SessionResult(ConnectOutcome.Fail(ConnectOutcomeKind.Unreachable, ConnectReason.TunnelFailed,
                result.Outcome.Detail))
            : result;
    }

    private async Task<ScreenSharingResult> OpenTunnelAsync(
        ConnectionTarget target,
        Credentials credentials,
        CancellationToken cancellationToken)
    {
        var client = new SshClient(target.Endpoint, target.SshPort, credentials.UserName, credentials.Password);
        ConnectOutcome? keyRefused = null;
        client.HostKeyReceived += (_, e) =>
        {
            keyRefused = CheckHostKey(target, e);
            e.CanTrust = keyRefused is null;
        };
        try
        {
            await client.ConnectAsync(cancellationToken);
        }
        catch (Exception error) when (error is SshException or SocketException or OperationCanceledException)
        {
            client.Dispose();
            // A refused host key ends the key exchange with a plain SshConnectionException.
            return new ScreenSharingResult(keyRefused ?? SshFailure(error));
        }

        // Screen Sharing as the Mac itself sees it; the local end takes any free port.
        var forward = new ForwardedPortLocal("127.0.0.1", 0, "127.0.0.1", (uint)target.VncPort);
        try
        {
            client.AddForwardedPort(forward);
            forward.Start();
        }
        catch (Exception error) when (error is SshException or SocketException)
        {
            client.Dispose();
            return new ScreenSharingResult(
                ConnectOutcome.Fail(ConnectOutcomeKind.Unreachable, ConnectReason.TunnelFailed, error.Message));
        }

        // Disposing the client stops the forward and closes the SSH connection.
        return new ScreenSharingResult(ConnectOutcome.Success(), new ScreenSharingConnection(
            forward.BoundHost, (int)forward.BoundPort, ScreenSharingRoute.SshTunnel, client));
    }

    /// <summary>
    /// Null when the key may be used: trusted, or unknown and now recorded (first use). Otherwise
    /// the outcome that refuses it.
    /// </summary>
    private ConnectOutcome? CheckHostKey(ConnectionTarget target, HostKeyEventArgs key)
    {
        try
        {
            var status = knownHosts.Check(target.Host, target.SshPort, key.HostKeyName, key.FingerPrintSHA256);
            if (status == HostKeyStatus.Changed)
                return ConnectOutcome.Fail(ConnectOutcomeKind.SecurityFailure, ConnectReason.HostKeyChanged);
            if (status == HostKeyStatus.Unknown)
                knownHosts.Trust(target.Host, target.SshPort, key.HostKeyName, key.FingerPrintSHA256);
            return null;
        }
        catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return ConnectOutcome.Fail(ConnectOutcomeKind.SecurityFailure, ConnectReason.KnownHostsUnreadable,
                error.Message);
        }
    }

    private static ConnectOutcome SshFailure(Exception error) => error switch
    {
        OperationCanceledException => ConnectOutcome.Fail(ConnectOutcomeKind.Cancelled),
        SocketException socket => RfbSessionOpener.SocketFailure(socket),
        SshAuthenticationException => ConnectOutcome.Fail(ConnectOutcomeKind.AuthFailed, error.Message),
        SshOperationTimeoutException => ConnectOutcome.Fail(ConnectOutcomeKind.Timeout, error.Message),
        _ => ConnectOutcome.Fail(ConnectOutcomeKind.NotSupported, ConnectReason.SshNegotiationFailed, error.Message),
    };
}
