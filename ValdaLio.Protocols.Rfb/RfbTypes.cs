using System.Buffers.Binary;

namespace ValdaLio.Protocols.Rfb;

/// <summary>
/// The 16-byte pixel format descriptor defined by RFC 6143 §7.4.
/// </summary>
public sealed record PixelFormat(
	byte BitsPerPixel,
	byte Depth,
	bool BigEndian,
	bool TrueColour,
	ushort RedMax,
	ushort GreenMax,
	ushort BlueMax,
	byte RedShift,
	byte GreenShift,
	byte BlueShift)
{
	/// <summary>
	/// Wire length of the descriptor; bytes 13 to 15 are padding and carry no fields.
	/// </summary>
	public const int Size = 16;

	/// <summary>
	/// Parses a 16-byte pixel format, assuming the caller has already confirmed the presence of the full structure.
	/// </summary>
	public static PixelFormat Parse(ReadOnlySpan<byte> data)
		=> new(
			data[0],
			data[1],
			data[2] != 0,
			data[3] != 0,
			BinaryPrimitives.ReadUInt16BigEndian(data[4..]),
			BinaryPrimitives.ReadUInt16BigEndian(data[6..]),
			BinaryPrimitives.ReadUInt16BigEndian(data[8..]),
			data[10],
			data[11],
			data[12]);

	/// <summary>
	/// Writes the 16-byte wire form, so the span must hold at least Size bytes or the slicing
	/// throws.
	/// </summary>
	public void WriteTo(Span<byte> data)
	{
		// Clearing first zeroes the three padding bytes, which no field assignment below touches.
		data[..Size].Clear();
		data[0] = BitsPerPixel;
		data[1] = Depth;
		// Flags go out as exactly 0 or 1, while Parse accepts any nonzero byte as true.
		data[2] = (byte)(BigEndian ? 1 : 0);
		data[3] = (byte)(TrueColour ? 1 : 0);
		// Multi-byte fields are big-endian on the wire whatever BigEndian says about pixel data.
		BinaryPrimitives.WriteUInt16BigEndian(data[4..], RedMax);
		BinaryPrimitives.WriteUInt16BigEndian(data[6..], GreenMax);
		BinaryPrimitives.WriteUInt16BigEndian(data[8..], BlueMax);
		data[10] = RedShift;
		data[11] = GreenShift;
		data[12] = BlueShift;
	}

	/// <summary>
	/// 32 bits per pixel, little endian BGRX.
	/// </summary>
	public static PixelFormat Bgrx32 { get; }
		= new(32, 24, BigEndian: false, TrueColour: true, 255, 255, 255, 16, 8, 0);
}

/// <summary>
/// The server's initial message, as defined by RFC 6143 §7.3.2.
/// </summary>
public sealed record ServerInit(int Width, int Height, PixelFormat PixelFormat, string Name);
