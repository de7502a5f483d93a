// Stand-in for macOS Screen Sharing, written for ValdaLio's tests and manual runs: an RFB 3.889 server
// with Apple's Diffie-Hellman login (security type 30), Raw and ZRLE updates and a cursor shape.
using System.Buffers.Binary;
using System.Drawing;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace ValdaLio.Stubs;

/// <summary>
/// Serves one client after another on 127.0.0.1 until disposed. It draws its own framebuffer, and
/// pointer presses paint on it, so incremental updates have something to show.
/// </summary>
public sealed class ScreenSharingServer : IAsyncDisposable
{
    /// <summary>The 2048-bit MODP group prime of RFC 3526, used with generator 2.</summary>
    private static readonly byte[] Prime = Convert.FromHexString(
        "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DD"
        + "EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED"
        + "EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F"
        + "83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B"
        + "E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA0510"
        + "15728E5A8AACAA68FFFFFFFFFFFFFFFF");
    private const int CursorEncoding = -239, CursorSize = 12;

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly string _userName, _password, _desktopName;
    private readonly int _width, _height;
    /// <summary>The screen as 0x00RRGGBB values, row by row.</summary>
    private readonly uint[] _pixels;
    private Task _serving = Task.CompletedTask;

    public ScreenSharingServer(int port, string userName, string password, int width, int height, string desktopName)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        (_userName, _password, _width, _height, _desktopName) = (userName, password, width, height, desktopName);
        _pixels = new uint[width * height];
        // 64-pixel squares alternate between a gradient and flat grey, so ZRLE sends raw and solid tiles.
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                _pixels[y * width + x] = ((x / 64 + y / 64) & 1) == 0
                    ? (uint)(x * 255 / width << 16 | y * 255 / height << 8 | 0x80) : 0x404040u;
    }

    /// <summary>The bound port, once started.</summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Hears of clients, logins, key events and clipboard text; silent when null.</summary>
    public Action<string>? Log { get; init; }

    public void Start()
    {
        _listener.Start();
        _serving = Task.Run(() => ServeAsync(_stop.Token));
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        await _serving;
    }

    private async Task ServeAsync(CancellationToken cancel)
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(cancel); }
            catch when (cancel.IsCancellationRequested) { return; }
            using (client)
            {
                client.NoDelay = true;
                Log?.Invoke($"Client connected from {client.Client.RemoteEndPoint}");
                try { await new Connection(this, client.GetStream(), cancel).RunAsync(); }
                catch (Exception error)
                {
                    Log?.Invoke(error is EndOfStreamException ? "Client disconnected" : $"Client dropped: {error.Message}");
                }
            }
        }
    }

    private sealed class Connection(ScreenSharingServer server, NetworkStream stream, CancellationToken cancel)
    {
        /// <summary>The client's pixel format as sent on the wire; it starts as the server's own.</summary>
        private byte[] _format = [32, 24, 0, 1, 0, 255, 0, 255, 0, 255, 16, 8, 0, 0, 0, 0];
        private int[] _encodings = [];
        private bool _cursorListed, _cursorDue;
        private Rectangle _dirty;
        private Rectangle? _pending;
        private readonly MemoryStream _zrleOut = new();
        private ZLibStream? _zlib;

        private Rectangle Screen => new(0, 0, server._width, server._height);

        public async Task RunAsync()
        {
            try
            {
                if (!await LoginAsync()) return;
                await ReadAsync(1); // ClientInit; the shared flag makes no difference here.
                var init = new MemoryStream();
                var name = Encoding.UTF8.GetBytes(server._desktopName);
                Be(init, server._width, 2);
                Be(init, server._height, 2);
                init.Write(_format);
                Be(init, name.Length, 4);
                init.Write(name);
                await SendAsync(init);
                while (true) await HandleMessageAsync();
            }
            finally { _zlib?.Dispose(); }
        }

        private async Task<bool> LoginAsync()
        {
            await SendAsync(new MemoryStream("RFB 003.889\n"u8.ToArray()));
            var version = Encoding.ASCII.GetString(await ReadAsync(12));
            if (!version.StartsWith("RFB 003.", StringComparison.Ordinal))
                throw new InvalidDataException($"Not an RFB client: {version.TrimEnd()}");
            await SendAsync(new MemoryStream([1, 30]));
            var chosen = (await ReadAsync(1))[0];
            if (chosen != 30) throw new InvalidDataException($"Client chose security type {chosen}");

            var n = Prime.Length;
            var p = new BigInteger(Prime, isUnsigned: true, isBigEndian: true);
            var secret = new BigInteger(RandomNumberGenerator.GetBytes(n), isUnsigned: true, isBigEndian: true) % (p - 3) + 2;
            var hello = new MemoryStream();
            Be(hello, 2, 2);
            Be(hello, n, 2);
            hello.Write(Prime);
            hello.Write(Pad(BigInteger.ModPow(2, secret, p), n));
            await SendAsync(hello);

            var cipher = await ReadAsync(128);
            var clientKey = new BigInteger(await ReadAsync(n), isUnsigned: true, isBigEndian: true);
            string user = "", password = "";
            if (clientKey > 1 && clientKey < p - 1)
            {
                using var aes = Aes.Create();
                aes.Key = MD5.HashData(Pad(BigInteger.ModPow(clientKey, secret, p), n));
                var plain = aes.DecryptEcb(cipher, PaddingMode.None);
                (user, password) = (Field(plain.AsSpan(0, 64)), Field(plain.AsSpan(64)));
            }
            var accepted = user == server._userName && password == server._password;
            server.Log?.Invoke($"Login {(accepted ? "accepted" : "refused")} for \"{user}\"");
            var result = new MemoryStream();
            Be(result, accepted ? 0 : 1, 4);
            if (!accepted)
            {
                var reason = "Authentication failed"u8;
                Be(result, reason.Length, 4);
                result.Write(reason);
            }
            await SendAsync(result);
            return accepted;
        }

        private async Task HandleMessageAsync()
        {
            var type = (await ReadAsync(1))[0];
            switch (type)
            {
                case 0: // SetPixelFormat
                    var format = (await ReadAsync(19))[3..];
                    // RFC 6143 lets a client request 8 or 16 bits per pixel or a colour map. This
                    // stub drops the connection instead.
                    if (format[0] != 32 || format[3] == 0)
                        throw new InvalidDataException($"Only 32-bit true colour is served, not {format[0]} bpp");
                    _format = format;
                    break;
                case 2: // SetEncodings
                    var list = await ReadAsync(4 * U16(await ReadAsync(3), 1));
                    _encodings = [.. Enumerable.Range(0, list.Length / 4)
                        .Select(i => BinaryPrimitives.ReadInt32BigEndian(list.AsSpan(i * 4)))];
                    if (!_cursorListed && _encodings.Contains(CursorEncoding)) _cursorListed = _cursorDue = true;
                    break;
                case 3: // FramebufferUpdateRequest
                    var request = await ReadAsync(9);
                    var area = Rectangle.Intersect(
                        new(U16(request, 1), U16(request, 3), U16(request, 5), U16(request, 7)), Screen);
                    if (request[0] == 0) await SendUpdateAsync(area);
                    else
                    {
                        _pending = area;
                        await AnswerPendingAsync();
                    }
                    break;
                case 4: // KeyEvent
                    var key = await ReadAsync(7);
                    server.Log?.Invoke($"Key 0x{BinaryPrimitives.ReadUInt32BigEndian(key.AsSpan(3)):X4} {(key[0] != 0 ? "down" : "up")}");
                    break;
                case 5: // PointerEvent
                    var pointer = await ReadAsync(5);
                    if (pointer[0] != 0)
                    {
                        Paint(U16(pointer, 1), U16(pointer, 3));
                        await AnswerPendingAsync();
                    }
                    break;
                case 6: // ClientCutText; a negative length is the extended clipboard form, read past.
                    var length = BinaryPrimitives.ReadInt32BigEndian((await ReadAsync(7)).AsSpan(3));
                    var text = await ReadAsync(Math.Abs(length));
                    if (length >= 0) server.Log?.Invoke($"Clipboard: {Encoding.Latin1.GetString(text)}");
                    break;
                default:
                    throw new InvalidDataException($"Unknown client message type {type}");
            }
        }

        /// <summary>Paints an 8x8 orange square centred on the pointer.</summary>
        private void Paint(int x, int y)
        {
            var square = Rectangle.Intersect(new(x - 4, y - 4, 8, 8), Screen);
            if (IsEmpty(square)) return;
            for (var row = square.Top; row < square.Bottom; row++)
                server._pixels.AsSpan(row * server._width + square.Left, square.Width).Fill(0xFF8000);
            _dirty = IsEmpty(_dirty) ? square : Rectangle.Union(_dirty, square);
        }

        /// <summary>An incremental request waits until something inside it changed.</summary>
        private async Task AnswerPendingAsync()
        {
            if (_pending is not { } request) return;
            var area = Rectangle.Intersect(_dirty, request);
            if (IsEmpty(area) && !_cursorDue) return;
            _pending = null;
            if (request.Contains(_dirty)) _dirty = Rectangle.Empty;
            await SendUpdateAsync(area);
        }

        private async Task SendUpdateAsync(Rectangle area)
        {
            var message = new MemoryStream();
            Be(message, (IsEmpty(area) ? 0 : 1) + (_cursorDue ? 1 : 0), 4);
            if (_cursorDue)
            {
                // RFC 6143 §7.8.1: pixels in the client's format, then a bitmask; a triangle with a white edge.
                _cursorDue = false;
                Header(message, new(0, 0, CursorSize, CursorSize), CursorEncoding);
                for (var y = 0; y < CursorSize; y++)
                    for (var x = 0; x < CursorSize; x++)
                        PutPixel(message, x == 0 || x == y || y == CursorSize - 1 ? 0xFFFFFFu : 0, 4);
                for (var y = 0; y < CursorSize; y++)
                    for (var b = 0; b < (CursorSize + 7) / 8; b++)
                        message.WriteByte((byte)(0xFF00 >> Math.Clamp(y + 1 - b * 8, 0, 8)));
            }
            if (!IsEmpty(area))
            {
                var zrle = _encodings.FirstOrDefault(e => e is 0 or 16) == 16;
                Header(message, area, zrle ? 16 : 0);
                if (zrle)
                {
                    var data = Zrle(area);
                    Be(message, data.Length, 4);
                    message.Write(data);
                }
                else
                {
                    for (var y = area.Top; y < area.Bottom; y++)
                        for (var x = area.Left; x < area.Right; x++)
                            PutPixel(message, At(x, y), 4);
                }
            }
            await SendAsync(message);
        }

        /// <summary>ZRLE: 64x64 tiles, each solid (1) or raw (0), through the connection's one zlib stream.</summary>
        private byte[] Zrle(Rectangle area)
        {
            _zlib ??= new ZLibStream(_zrleOut, CompressionLevel.Fastest, leaveOpen: true);
            _zrleOut.SetLength(0);
            var tile = new MemoryStream();
            for (var ty = area.Top; ty < area.Bottom; ty += 64)
                for (var tx = area.Left; tx < area.Right; tx += 64)
                {
                    var bounds = Rectangle.Intersect(new(tx, ty, 64, 64), area);
                    var first = At(tx, ty);
                    var solid = true;
                    for (var y = bounds.Top; y < bounds.Bottom && solid; y++)
                        for (var x = bounds.Left; x < bounds.Right && solid; x++)
                            solid = At(x, y) == first;
                    tile.SetLength(0);
                    // ZRLE also defines palette and run-length tiles. This stub only sends raw (0)
                    // and solid (1) tiles.
                    tile.WriteByte(solid ? (byte)1 : (byte)0);
                    if (solid) PutPixel(tile, first, 3);
                    else
                        for (var y = bounds.Top; y < bounds.Bottom; y++)
                            for (var x = bounds.Left; x < bounds.Right; x++)
                                PutPixel(tile, At(x, y), 3);
                    _zlib.Write(tile.GetBuffer(), 0, (int)tile.Length);
                }
            _zlib.Flush(); // a sync flush: the block ends here and the stream goes on in the next rectangle
            return _zrleOut.ToArray();
        }

        /// <summary>
        /// Writes a pixel in the client's format; a CPIXEL (size 3) is the three bytes that hold the
        /// colour, when they fit in the lower or upper three, else all four.
        /// </summary>
        private void PutPixel(Stream target, uint rgb, int size)
        {
            var value = Convert(rgb);
            var bigEndian = _format[2] != 0;
            Span<byte> bytes = stackalloc byte[4];
            if (bigEndian) BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
            else BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
            var mask = Convert(0xFFFFFF);
            if (size == 3 && mask <= 0xFFFFFF) target.Write(bytes.Slice(bigEndian ? 1 : 0, 3));
            else if (size == 3 && (mask & 0xFF) == 0) target.Write(bytes.Slice(bigEndian ? 0 : 1, 3));
            else target.Write(bytes);
        }

        private uint Convert(uint rgb)
            => (rgb >> 16 & 0xFF) * U16(_format, 4) / 255 << _format[10]
                | (rgb >> 8 & 0xFF) * U16(_format, 6) / 255 << _format[11]
                | (rgb & 0xFF) * U16(_format, 8) / 255 << _format[12];

        private uint At(int x, int y) => server._pixels[y * server._width + x];

        private static void Header(Stream target, Rectangle r, int encoding)
        {
            Be(target, r.X, 2);
            Be(target, r.Y, 2);
            Be(target, r.Width, 2);
            Be(target, r.Height, 2);
            Be(target, encoding, 4);
        }

        private static void Be(Stream target, int value, int length)
        {
            for (var i = length - 1; i >= 0; i--) target.WriteByte((byte)(value >> 8 * i));
        }

        private static bool IsEmpty(Rectangle r) => r.Width <= 0 || r.Height <= 0;

        private static ushort U16(byte[] data, int at) => BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(at));

        private static string Field(ReadOnlySpan<byte> field)
        {
            var end = field.IndexOf((byte)0);
            return Encoding.UTF8.GetString(end < 0 ? field : field[..end]);
        }

        private static byte[] Pad(BigInteger value, int length)
        {
            var bytes = value.ToByteArray(isUnsigned: true, isBigEndian: true);
            var padded = new byte[length];
            bytes.CopyTo(padded, length - bytes.Length);
            return padded;
        }

        private async Task<byte[]> ReadAsync(int count)
        {
            var buffer = new byte[count];
            await stream.ReadExactlyAsync(buffer, cancel);
            return buffer;
        }

        private Task SendAsync(MemoryStream message) => stream.WriteAsync(message.ToArray(), cancel).AsTask();
    }
}
