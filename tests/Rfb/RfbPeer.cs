using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace ValdaLio.Tests.Rfb;

/// <summary>The server's side of a Screen Sharing connection, scripted by the tests over loopback.</summary>
internal static class RfbPeer
{
    /// <summary>
    /// 2^127 - 1 is below 2^128, so the prime and every value reduced by it fit in the 16 key
    /// bytes.
    /// </summary>
    private static readonly BigInteger Prime = BigInteger.Pow(2, 127) - 1;
    private const int KeyLength = 16;

    public static async Task<(Stream Client, Stream Server)> PairAsync(TcpListener? listener = null)
    {
        // A caller's listener stays started for more pairs. One made here is stopped once its
        // single client is accepted.
        var own = listener ?? new TcpListener(IPAddress.Loopback, 0);
        own.Start();
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)own.LocalEndpoint).Port);
        var server = await own.AcceptTcpClientAsync();
        if (listener is null) own.Stop();
        return (client.GetStream(), server.GetStream());
    }

    public static async Task<byte[]> ReadAsync(Stream stream, int count)
    {
        var data = new byte[count];
        await stream.ReadExactlyAsync(data);
        return data;
    }

    public static byte[] U32(int value)
    {
        var data = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(data, value);
        return data;
    }

    public static byte[] Text(string text) => [.. U32(Encoding.UTF8.GetByteCount(text)), .. Encoding.UTF8.GetBytes(text)];

    /// <summary>Banner, security type 30 and the Diffie-Hellman login; only alice / secret gets in.</summary>
    public static async Task LoginAsync(Stream server)
    {
        // The banner is followed by a count of one security type, 0x1e (30).
        await server.WriteAsync("RFB 003.889\n\u0001\u001e"u8.ToArray());
        Assert.Equal("RFB 003.008\n", Encoding.ASCII.GetString(await ReadAsync(server, 12)));
        Assert.Equal(30, (await ReadAsync(server, 1))[0]);

        var secret = new BigInteger(RandomNumberGenerator.GetBytes(KeyLength), isUnsigned: true);
        // Generator 2 and key length 16 go out as 16-bit big-endian values. The prime and the
        // server's public key follow, each padded to 16 bytes.
        await server.WriteAsync((byte[])[0, 2, 0, KeyLength, .. Pad(Prime), .. Pad(BigInteger.ModPow(2, secret, Prime))]);
        // The reply is 128 encrypted credential bytes, then the client's 16-byte public key.
        var reply = await ReadAsync(server, 128 + KeyLength);
        var clientKey = new BigInteger(reply.AsSpan(128), isUnsigned: true, isBigEndian: true);
        using var aes = Aes.Create();
        // The AES-128 key is the MD5 of the shared secret, padded to 16 bytes like the public
        // values.
        aes.Key = MD5.HashData(Pad(BigInteger.ModPow(clientKey, secret, Prime)));
        var plain = aes.DecryptEcb(reply.AsSpan(0, 128), PaddingMode.None);
        // The user name sits in the first 64 bytes and the password in the second 64, each ended
        // by a NUL. Without one, IndexOf returns -1 and GetString throws.
        var user = Encoding.UTF8.GetString(plain, 0, Array.IndexOf(plain, (byte)0));
        var password = Encoding.UTF8.GetString(plain, 64, Array.IndexOf(plain, (byte)0, 64) - 64);

        // 0 means success. 1 is followed by a length-prefixed reason.
        await server.WriteAsync(user == "alice" && password == "secret" ? U32(0) : [.. U32(1), .. Text("Wrong password")]);
    }

    public static async Task ServerInitAsync(Stream server, int width, int height)
    {
        // The ClientInit shared flag must be 1.
        Assert.Equal(1, (await ReadAsync(server, 1))[0]);
        var format = new byte[16];
        ValdaLio.Protocols.Rfb.PixelFormat.Bgrx32.WriteTo(format);
        // Width and height go out as a zero high byte and one low byte, so only sizes up to 255
        // come out right.
        await server.WriteAsync((byte[])[0, (byte)width, 0, (byte)height, .. format, .. Text("Mac")]);
    }

    private static byte[] Pad(BigInteger value)
    {
        var raw = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        // This left-pads with zeros to 16 bytes. A longer value would make the array length
        // negative and throw.
        return [.. new byte[KeyLength - raw.Length], .. raw];
    }
}
