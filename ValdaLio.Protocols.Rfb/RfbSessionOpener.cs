using System.Net.Sockets;
using ValdaLio.Core;

namespace ValdaLio.Protocols.Rfb;

/// <summary>
/// The RFB steps both session providers take once they know where Screen Sharing answers:
/// negotiate, log in, initialise, and hand the stream to an <see cref="RfbSession"/>.
/// </summary>
internal static class RfbSessionOpener
{
    /// <summary>
    /// Connects to the connection's host and port. Every failure becomes an outcome and closes the
    /// connection; on success the session owns it, and closing the session closes any tunnel.
    /// </summary>
    public static async Task<SessionResult> OpenAsync(
        ScreenSharingConnection connection,
        Credentials credentials,
        CancellationToken cancellationToken)
    {
        var security = connection.Route == ScreenSharingRoute.Direct ? SecurityLevel.Plaintext : SecurityLevel.SshTunnel;
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        RfbConnection? rfb = null;
        RfbSession? session = null;
        try
        {
            await socket.ConnectAsync(connection.Host, connection.Port, cancellationToken);
            var stream = new NetworkStream(socket, ownsSocket: true);
            rfb = new RfbConnection(stream);
            await rfb.NegotiateAsync(cancellationToken);
            var login = await rfb.AuthenticateAppleAsync(credentials, cancellationToken);
            if (!login.IsSuccess)
                return new SessionResult(login, null, ConnectStage.ScreenSharing, connection.Route);

            var init = await rfb.InitializeAsync(cancellationToken);
            session = new RfbSession(stream, init, security, new ConnectionCloser(connection), rfb.ServerVersion);
            return new SessionResult(ConnectOutcome.Success(), session, ConnectStage.ScreenSharing, connection.Route);
        }
        catch (SocketException error)
        {
            return new SessionResult(SocketFailure(error), null, ConnectStage.Transport, connection.Route);
        }
        catch (RfbProtocolException error)
        {
            return new SessionResult(ConnectOutcome.Fail(ConnectOutcomeKind.NotSupported, error.Reason, error.Message),
                null, ConnectStage.ScreenSharing, connection.Route);
        }
        catch (OperationCanceledException)
        {
            return new SessionResult(ConnectOutcome.Fail(ConnectOutcomeKind.Cancelled), null,
                ConnectStage.Transport, connection.Route);
        }
        catch (IOException error)
        {
            // The socket connected, so a read or write that fails (end of stream included) means the
            // connection closed: at the transport stage before the server's version arrived, and in
            // the Screen Sharing steps after it.
            return new SessionResult(
                ConnectOutcome.Fail(ConnectOutcomeKind.Unreachable, ConnectReason.ConnectionClosed, error.Message),
                null, string.IsNullOrEmpty(rfb?.ServerVersion) ? ConnectStage.Transport : ConnectStage.ScreenSharing,
                connection.Route);
        }
        finally
        {
            if (session is null)
            {
                socket.Dispose();
                await connection.DisposeAsync();
            }
        }
    }

    /// <summary>Host not found, refused, timed out, or any other socket error, at the transport stage.</summary>
    public static ConnectOutcome SocketFailure(SocketException error) => error.SocketErrorCode switch
    {
        SocketError.HostNotFound or SocketError.NoData =>
            ConnectOutcome.Fail(ConnectOutcomeKind.Unreachable, ConnectReason.HostNotFound, error.Message),
        SocketError.ConnectionRefused => ConnectOutcome.Fail(ConnectOutcomeKind.Refused, error.Message),
        SocketError.TimedOut => ConnectOutcome.Fail(ConnectOutcomeKind.Timeout, error.Message),
        _ => ConnectOutcome.Fail(ConnectOutcomeKind.Unreachable, error.Message),
    };

    /// <summary>Lets the session close the connection, and with it any tunnel, when it ends.</summary>
    private sealed class ConnectionCloser(ScreenSharingConnection connection) : IDisposable
    {
        public void Dispose() => _ = connection.DisposeAsync();
    }
}
