using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using ValdaLio.Core;
using ValdaLio.Protocols.Rfb;

namespace ValdaLio.Tests.Rfb;

public sealed class EncodingProbeTests
{
    [Fact]
    public async Task ProbeSortsEachCandidateAndSummarizesByGroup()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var peer = Task.Run(async () =>
        {
            // There is one connection per candidate. CopyToAsync drains until the probe closes the
            // connection, so awaiting the peer finishes only once all four are closed.
            for (var i = 0; i < 4; i++)
            {
                using var server = await listener.AcceptTcpClientAsync();
                var stream = server.GetStream();
                await RfbPeer.LoginAsync(stream);
                await RfbPeer.ServerInitAsync(stream, 72, 9);
                // SetPixelFormat, SetEncodings with the candidate and Raw, UpdateRequest.
                var candidate = BinaryPrimitives.ReadInt32BigEndian((await RfbPeer.ReadAsync(stream, 42)).AsSpan(24));
                // This is a FramebufferUpdate with one 1x1 rectangle at (0, 0); its encoding
                // follows.
                byte[] header = [0, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0, 1];
                // Tight gets a Raw rectangle with one 4-byte pixel back, and Hextile gets message
                // type 99. The rest echo their own encoding with no pixel data, so the probe
                // decides from the rectangle header alone.
                await stream.WriteAsync((byte[])(candidate switch
                {
                    RfbEncodings.Tight => [.. header, .. RfbPeer.U32(RfbEncodings.Raw), 1, 2, 3, 0],
                    RfbEncodings.Hextile => [99],
                    _ => [.. header, .. RfbPeer.U32(candidate)],
                }));
                await stream.CopyToAsync(Stream.Null);
            }
        });

        var results = await EncodingProbe.ProbeAsync(async token =>
        {
            var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, port, token);
            return client.GetStream();
        }, new Credentials("alice", "secret"), null, CancellationToken.None,
            [RfbEncodings.Hextile, RfbEncodings.Zrle, RfbEncodings.Tight, RfbEncodings.Rre]);
        await peer;
        listener.Stop();

        Assert.Equal(
            "Supported: ZRLE, RRE\nNot supported: Tight\nNo answer: Hextile (unexpected message 99)",
            EncodingProbe.Summarize(results));
    }
}
