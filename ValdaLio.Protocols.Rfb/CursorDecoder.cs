using ValdaLio.Core;

namespace ValdaLio.Protocols.Rfb;

/// <summary>
/// Decodes the Cursor pseudo-encoding of RFC 6143 §7.8.1: the pixels in the session's Bgrx32
/// format, then a bit mask of one row of ceil(width / 8) bytes per line.
/// </summary>
public static class CursorDecoder
{
    public static int DataLength(int width, int height)
        => width * height * 4 + (width + 7) / 8 * height;

    /// <summary>Straight BGRA: opaque where the mask bit is set, transparent elsewhere.</summary>
    public static CursorShape Decode(ReadOnlySpan<byte> data, int width, int height, int hotspotX, int hotspotY)
    {
        var bgra = data[..(width * height * 4)].ToArray();
        var mask = data[bgra.Length..];
        var maskRow = (width + 7) / 8;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var set = (mask[y * maskRow + x / 8] & (0x80 >> (x % 8))) != 0;
                bgra[(y * width + x) * 4 + 3] = (byte)(set ? 255 : 0);
            }
        }
        return new CursorShape(width, height, hotspotX, hotspotY, bgra);
    }
}
