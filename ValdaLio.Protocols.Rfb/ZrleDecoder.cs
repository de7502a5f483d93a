using System.IO.Compression;
using ValdaLio.Core;

namespace ValdaLio.Protocols.Rfb;

/// <summary>
/// Decodes ZRLE rectangles (RFC 6143 §7.7.6) for the Bgrx32 format: one zlib stream kept for the
/// whole session, 64x64 tiles, and 3-byte CPIXELs in the order blue, green, red.
/// </summary>
public sealed class ZrleDecoder : IDisposable
{
    private const int TileSize = 64;

    /// <summary>Each rectangle's compressed block is placed here for the kept zlib stream to read.</summary>
    private readonly MemoryStream _input = new();
    private readonly ZLibStream _zlib;
    private byte[] _inflated = [];

    public ZrleDecoder() => _zlib = new ZLibStream(_input, CompressionMode.Decompress);

    /// <summary>The most compressed data a rectangle of this size can plausibly take.</summary>
    public static long MaxCompressedLength(PixelRect rect)
    {
        var decoded = MaxDecodedLength(rect);
        return decoded + decoded / 64 + 1024;
    }

    /// <summary>
    /// The most tile data a rectangle can hold: four bytes a pixel (a plain RLE run of one) plus a
    /// subencoding byte and the largest palette for every tile.
    /// </summary>
    private static long MaxDecodedLength(PixelRect rect)
    {
        long tiles = (long)((rect.Width + TileSize - 1) / TileSize) * ((rect.Height + TileSize - 1) / TileSize);
        return (long)rect.Width * rect.Height * 4 + tiles * (1 + 127 * 3);
    }

    /// <summary>Decodes one rectangle's block into the framebuffer and marks the rectangle dirty.</summary>
    public void Decode(ReadOnlyMemory<byte> data, Framebuffer framebuffer, PixelRect rect)
    {
        _input.SetLength(0);
        _input.Write(data.Span);
        _input.Position = 0;

        // Up to one byte more than the bound is inflated, so data running past it shows; the
        // buffer grows only as far as the data needs.
        var limit = (int)MaxDecodedLength(rect) + 1;
        var length = 0;
        try
        {
            while (length < limit)
            {
                if (length == _inflated.Length)
                    Array.Resize(ref _inflated, (int)Math.Min(limit, Math.Max(64 * 1024, length * 2L)));
                var read = _zlib.Read(_inflated, length, Math.Min(_inflated.Length, limit) - length);
                if (read == 0)
                    break;
                length += read;
            }
        }
        catch (InvalidDataException error)
        {
            throw new RfbProtocolException($"Corrupt ZRLE data: {error.Message}", ConnectReason.InvalidServerData);
        }

        var tiles = _inflated.AsSpan(0, length);
        var position = 0;
        for (var y = rect.Y; y < rect.Bottom; y += TileSize)
        {
            for (var x = rect.X; x < rect.Right; x += TileSize)
            {
                var tile = new PixelRect(x, y, Math.Min(TileSize, rect.Right - x), Math.Min(TileSize, rect.Bottom - y));
                DecodeTile(tiles, ref position, framebuffer, tile);
            }
        }
        if (position != length)
            throw Invalid("ZRLE data runs past the rectangle");
        framebuffer.MarkDirty(rect);
    }

    private static void DecodeTile(ReadOnlySpan<byte> data, ref int position, Framebuffer framebuffer, PixelRect tile)
    {
        var count = tile.Width * tile.Height;
        var subencoding = Take(data, ref position, 1)[0];
        switch (subencoding)
        {
            case 0:
                var raw = Take(data, ref position, count * 3);
                for (var i = 0; i < count; i++)
                    SetPixel(framebuffer, tile, i, raw.Slice(i * 3, 3));
                break;

            case 1:
                var colour = Take(data, ref position, 3);
                for (var i = 0; i < count; i++)
                    SetPixel(framebuffer, tile, i, colour);
                break;

            case <= 16:
                // Packed palette: 1, 2 or 4 bits an index, most significant first, each row padded
                // to a whole byte.
                var palette = Take(data, ref position, subencoding * 3);
                var bits = subencoding == 2 ? 1 : subencoding <= 4 ? 2 : 4;
                for (var y = 0; y < tile.Height; y++)
                {
                    var row = Take(data, ref position, (tile.Width * bits + 7) / 8);
                    for (var x = 0; x < tile.Width; x++)
                    {
                        var bit = x * bits;
                        var index = (row[bit / 8] >> (8 - bits - bit % 8)) & ((1 << bits) - 1);
                        SetPixel(framebuffer, tile, y * tile.Width + x, PaletteEntry(palette, index));
                    }
                }
                break;

            case 128:
                for (var filled = 0; filled < count;)
                {
                    var pixel = Take(data, ref position, 3);
                    var run = RunLength(data, ref position, count - filled);
                    for (var end = filled + run; filled < end; filled++)
                        SetPixel(framebuffer, tile, filled, pixel);
                }
                break;

            case >= 130:
                var runPalette = Take(data, ref position, (subencoding - 128) * 3);
                for (var filled = 0; filled < count;)
                {
                    var entry = Take(data, ref position, 1)[0];
                    var pixel = PaletteEntry(runPalette, entry & 127);
                    var run = (entry & 128) == 0 ? 1 : RunLength(data, ref position, count - filled);
                    for (var end = filled + run; filled < end; filled++)
                        SetPixel(framebuffer, tile, filled, pixel);
                }
                break;

            default:
                throw Invalid($"Unknown ZRLE subencoding {subencoding}");
        }
    }

    /// <summary>A run length: bytes summed until one below 255, plus one; it may not pass remaining.</summary>
    private static int RunLength(ReadOnlySpan<byte> data, ref int position, int remaining)
    {
        var length = 1;
        byte next;
        do
        {
            next = Take(data, ref position, 1)[0];
            length += next;
            if (length > remaining)
                throw Invalid("ZRLE run runs past its tile");
        }
        while (next == 255);
        return length;
    }

    private static ReadOnlySpan<byte> PaletteEntry(ReadOnlySpan<byte> palette, int index)
    {
        if (index * 3 >= palette.Length)
            throw Invalid($"ZRLE palette index {index} is past the palette");
        return palette.Slice(index * 3, 3);
    }

    private static void SetPixel(Framebuffer framebuffer, PixelRect tile, int index, ReadOnlySpan<byte> cpixel)
    {
        var pixel = framebuffer.Row(tile.X + index % tile.Width, tile.Y + index / tile.Width, 1);
        cpixel.CopyTo(pixel);
        pixel[3] = 255;
    }

    private static ReadOnlySpan<byte> Take(ReadOnlySpan<byte> data, ref int position, int count)
    {
        if (count > data.Length - position)
            throw Invalid("ZRLE data ends inside the rectangle");
        var slice = data.Slice(position, count);
        position += count;
        return slice;
    }

    private static RfbProtocolException Invalid(string message) => new(message, ConnectReason.InvalidServerData);

    public void Dispose()
    {
        _zlib.Dispose();
        _input.Dispose();
    }
}
