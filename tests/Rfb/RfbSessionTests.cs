using System.IO.Compression;
using System.Net.Sockets;
using ValdaLio.Core;
using ValdaLio.Protocols.Rfb;

namespace ValdaLio.Tests.Rfb;

public sealed class RfbSessionTests
{
    /// <summary>
    /// This is released once per FramebufferChanged, so each UpdateAsync consumes exactly one
    /// change.
    /// </summary>
    private readonly SemaphoreSlim _changed = new(0);
    /// <summary>
    /// Continuations run away from the session thread that raises Closed.
    /// </summary>
    private readonly TaskCompletionSource<SessionClosedEventArgs> _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private async Task<(RfbSession Session, Stream Server)> StartAsync()
    {
        var (client, server) = await RfbPeer.PairAsync();
        var session = new RfbSession(client, new ServerInit(72, 9, PixelFormat.Bgrx32, "Mac"), SecurityLevel.Plaintext);
        session.FramebufferChanged += (_, _) => _changed.Release();
        session.Closed += (_, e) => _closed.TrySetResult(e);
        session.Start();
        return (session, server);
    }

    private async Task UpdateAsync(Stream server, params byte[][] rectangles)
    {
        // The rectangle count here, and the coordinates in Rect, are written as a single low byte,
        // so they must stay below 256.
        await server.WriteAsync((byte[])[0, 0, 0, (byte)rectangles.Length, .. rectangles.SelectMany(r => r)]);
        Assert.True(await _changed.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    private static byte[] Rect(int x, int y, int width, int height, int encoding, params byte[] data)
        => [0, (byte)x, 0, (byte)y, 0, (byte)width, 0, (byte)height, .. RfbPeer.U32(encoding), .. data];

    private static string Pixels(Framebuffer framebuffer, params (int X, int Y)[] points)
        => string.Join(" ", points.Select(p => Convert.ToHexString(framebuffer.Row(p.X, p.Y, 1)[..3])));

    /// <summary>Compresses one rectangle's tiles on the session's single zlib stream.</summary>
    private static byte[] Zrle(ZLibStream zlib, MemoryStream output, params byte[] tiles)
    {
        // ZRLE keeps one zlib stream for the whole connection, so the compressor is shared across
        // rectangles. Clearing the output keeps only this rectangle's bytes. Flush ends them on a
        // sync point, so the client can inflate without the stream closing.
        output.SetLength(0);
        zlib.Write(tiles);
        zlib.Flush();
        return [.. RfbPeer.U32((int)output.Length), .. output.ToArray()];
    }

    [Fact]
    public async Task UpdatesLandInFramebufferAndCursorThenRemoteCloses()
    {
        var (session, server) = await StartAsync();
        await using var _ = session;
        using var __ = server;
        // The 54 bytes are SetPixelFormat (20), SetEncodings with five encodings (4 + 20), and a
        // non-incremental request for the whole 72x9 screen (10).
        Assert.Equal(
            "000000002018000100FF00FF00FF100800000000" + "02000005000000100000000100000000FFFFFF11FFFFFF21"
            + "03000000000000480009", Convert.ToHexString(await RfbPeer.ReadAsync(server, 54)));

        session.SendPointer(10, 300, PointerButtons.Left | PointerButtons.Right);
        session.SendKey(0xFF0D, true);
        // For the pointer, x 10 is 0x000A and y 300 is 0x012C. For the key, 01 is the down flag,
        // followed by two padding bytes and keysym 0xFF0D.
        Assert.Equal("0505000A012C" + "040100000000FF0D",
            Convert.ToHexString(await RfbPeer.ReadAsync(server, 14)));

        var output = new MemoryStream();
        using var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true);
        byte[] c1 = [0x11, 0x12, 0x13], c2 = [0x21, 0x22, 0x23], c3 = [0x31, 0x32, 0x33];
        // Raw is 2x2 pixels of 4 bytes each. The CopyRect data is its source, (0, 0).
        await UpdateAsync(server,
            Rect(0, 0, 2, 2, RfbEncodings.Raw, [1, 1, 1, 0, 2, 2, 2, 0, 3, 3, 3, 0, 4, 4, 4, 0]),
            Rect(1, 1, 2, 2, RfbEncodings.CopyRect, 0, 0, 0, 0),
            // 72x1: a solid 64x1 tile, then an 8x1 two-colour packed palette tile.
            Rect(0, 3, 72, 1, RfbEncodings.Zrle, Zrle(zlib, output, [1, .. c1, 2, .. c2, .. c3, 0b1010_0000])),
            // 72x5: a plain RLE tile with a run of 300 (255 + 44 + 1) and one of 20, then a palette
            // RLE tile: one pixel of entry 1, a run of 38 of entry 0, one pixel of entry 1.
            Rect(0, 4, 72, 5, RfbEncodings.Zrle, Zrle(zlib, output,
                [128, .. c1, 255, 44, .. c2, 19, 130, .. c2, .. c3, 1, 0x80, 37, 1])),
            Rect(1, 0, 2, 2, RfbEncodings.Cursor, [.. c1, 0, .. c2, 0, .. c3, 0, .. c1, 0, 0x80, 0x40]));

        var fb = session.Framebuffer;
        // The overlapping copy moved the 2x2 raw block one down and right; (2, 2) shows a forward copy.
        Assert.Equal("010101 020202 030303 010101 020202 030303 040404",
            Pixels(fb, (0, 0), (1, 0), (0, 1), (1, 1), (2, 1), (1, 2), (2, 2)));
        // The packed byte 1010_0000 gives x 64 to 71 the entries 1, 0, 1, 0, 0, 0, 0, 0, where
        // entry 0 is c2 and entry 1 is c3.
        Assert.Equal("111213 111213 313233 212223 313233 212223",
            Pixels(fb, (0, 3), (63, 3), (64, 3), (65, 3), (66, 3), (71, 3)));
        // The run of 300 covers indexes 0 to 299 of the 64x5 tile, so (43, 8) is 4 × 64 + 43 = 299
        // and (44, 8) starts the run of 20. In the palette tile, 1 + 38 + 1 = 40 pixels fill 8x5.
        Assert.Equal("111213 111213 212223 212223 313233 212223 212223 313233",
            Pixels(fb, (0, 4), (43, 8), (44, 8), (63, 8), (64, 4), (65, 4), (70, 8), (71, 8)));

        var cursor = session.Cursor!;
        // The cursor rectangle's x and y are the hotspot. Mask rows 0x80 and 0x40 make (0, 0) and
        // (1, 1) opaque, hence alpha FF there and 00 elsewhere.
        Assert.Equal((2, 2, 1, 0), (cursor.Width, cursor.Height, cursor.HotspotX, cursor.HotspotY));
        Assert.Equal("111213FF2122230031323300111213FF", Convert.ToHexString(cursor.Bgra));

        // DesktopSize carries no pixel data; its width and height resize the framebuffer.
        await UpdateAsync(server, Rect(0, 0, 100, 50, RfbEncodings.DesktopSize));
        Assert.Equal(new PixelRect(0, 0, 100, 50), session.Framebuffer.Bounds);

        ((NetworkStream)server).Socket.Shutdown(SocketShutdown.Send);
        Assert.Equal(DisconnectReason.RemoteClosed, (await _closed.Task.WaitAsync(TimeSpan.FromSeconds(10))).Reason);
    }

    [Fact]
    public async Task RectangleOutsideTheScreenCloses()
    {
        var (session, server) = await StartAsync();
        await using var _ = session;
        using var __ = server;

        // At x 71, a width of 2 reaches x 73 on a 72-wide screen. The 8 bytes are the two raw
        // pixels.
        await server.WriteAsync((byte[])[0, 0, 0, 1, .. Rect(71, 0, 2, 1, RfbEncodings.Raw, new byte[8])]);

        Assert.Equal(DisconnectReason.InvalidScreenData, (await _closed.Task.WaitAsync(TimeSpan.FromSeconds(10))).Reason);
    }
}
