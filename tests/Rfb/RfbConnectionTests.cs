using System.Text;
using ValdaLio.Core;
using ValdaLio.Protocols.Rfb;

namespace ValdaLio.Tests.Rfb;

public sealed class RfbConnectionTests
{
    /// <summary>
    /// Detail is null on success. A wrong password carries the server's reason string.
    /// </summary>
    [Theory]
    [InlineData("secret", ConnectOutcomeKind.Success, null)]
    [InlineData("wrong", ConnectOutcomeKind.AuthFailed, "Wrong password")]
    public async Task AppleLoginThenServerInit(string password, ConnectOutcomeKind kind, string? detail)
    {
        var (client, server) = await RfbPeer.PairAsync();
        using var _ = server;
        var peer = RfbPeer.LoginAsync(server);
        var connection = new RfbConnection(client);

        await connection.NegotiateAsync(CancellationToken.None);
        var outcome = await connection.AuthenticateAppleAsync(new Credentials("alice", password), CancellationToken.None);
        await peer;

        // The server announces 003.889, while the peer asserts that the client answers 003.008.
        Assert.Equal("RFB 003.889", connection.ServerVersion);
        Assert.Equal(kind, outcome.Kind);
        Assert.Equal(detail, outcome.Detail);
        if (!outcome.IsSuccess) return;

        var init = RfbPeer.ServerInitAsync(server, 72, 9);
        // 72x9 and "Mac" are what RfbPeer.ServerInitAsync sends.
        Assert.Equal(new ServerInit(72, 9, PixelFormat.Bgrx32, "Mac"), await connection.InitializeAsync(CancellationToken.None));
        await init;
    }

    [Fact]
    public async Task NoAppleLoginOffered()
    {
        var (client, server) = await RfbPeer.PairAsync();
        using var _ = server;
        // Only security type 2 is offered, not 30.
        await server.WriteAsync("RFB 003.889\n\u0001\u0002"u8.ToArray());
        var connection = new RfbConnection(client);

        await connection.NegotiateAsync(CancellationToken.None);
        var outcome = await connection.AuthenticateAppleAsync(new Credentials("alice", "secret"), CancellationToken.None);

        Assert.Equal((ConnectOutcomeKind.NotSupported, ConnectReason.NoAppleLogin), (outcome.Kind, outcome.Reason));
    }

    /// <summary>
    /// In the third case a zero security-type count is followed by a length-prefixed reason (4,
    /// then "Busy"), which becomes the exception message.
    /// </summary>
    [Theory]
    [InlineData("HTTP/1.1 400", ConnectReason.NotScreenSharing)]
    [InlineData("RFB 003.007\n", ConnectReason.UnsupportedVersion)]
    [InlineData("RFB 003.889\n\0\0\0\0\u0004Busy", ConnectReason.RefusedBeforeLogin)]
    public async Task NegotiationFailuresCarryTheirReason(string sent, ConnectReason reason)
    {
        var (client, server) = await RfbPeer.PairAsync();
        using var _ = server;
        // Latin1 maps each char to one byte, so the NULs and the 4 go out as written.
        await server.WriteAsync(Encoding.Latin1.GetBytes(sent));

        var error = await Assert.ThrowsAsync<RfbProtocolException>(
            () => new RfbConnection(client).NegotiateAsync(CancellationToken.None));

        Assert.Equal(reason, error.Reason);
        if (reason == ConnectReason.RefusedBeforeLogin)
            Assert.Equal("Busy", error.Message);
    }
}
