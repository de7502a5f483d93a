using System.Buffers.Binary;
using ValdaLio.Core;

namespace ValdaLio.Protocols.Rfb;

/// <summary>The wire bytes of the client-to-server messages of RFC 6143 §7.5.</summary>
public static class ClientMessages
{
    public static byte[] SetPixelFormat(PixelFormat format)
    {
        // Type 0, three bytes of padding, then the 16-byte format.
        var message = new byte[4 + PixelFormat.Size];
        // The zero-filled array already holds type 0 and the three padding bytes.
        format.WriteTo(message.AsSpan(4));
        return message;
    }

    public static byte[] SetEncodings(ReadOnlySpan<int> encodings)
    {
        var message = new byte[4 + 4 * encodings.Length];
        message[0] = 2;
        // Byte 1 stays zero as padding. The count is a u16, so only its low 16 bits are sent.
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(2), (ushort)encodings.Length);
        for (var i = 0; i < encodings.Length; i++)
            BinaryPrimitives.WriteInt32BigEndian(message.AsSpan(4 + 4 * i), encodings[i]);
        return message;
    }

    public static byte[] UpdateRequest(bool incremental, PixelRect rect)
    {
        // Type, incremental flag, then x, y, width and height as u16. Each cast keeps only the low
        // 16 bits, so values are expected within 0..65535.
        var message = new byte[10];
        message[0] = 3;
        message[1] = (byte)(incremental ? 1 : 0);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(2), (ushort)rect.X);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(4), (ushort)rect.Y);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(6), (ushort)rect.Width);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(8), (ushort)rect.Height);
        return message;
    }

    public static byte[] KeyEvent(uint keysym, bool pressed)
    {
        // Type 4, the down flag, two bytes of padding, then the keysym.
        var message = new byte[8];
        message[0] = 4;
        message[1] = (byte)(pressed ? 1 : 0);
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(4), keysym);
        return message;
    }

    public static byte[] PointerEvent(int x, int y, PointerButtons buttons)
    {
        var message = new byte[6];
        message[0] = 5;
        // Only the low 8 bits of the button mask reach the wire.
        message[1] = (byte)buttons;
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(2), (ushort)x);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(4), (ushort)y);
        return message;
    }
}
