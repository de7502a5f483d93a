/*
 * Holds the integer codes the RFB layer uses for encodings and turns any code into a display name
 * with Describe. Describe matches the named constants first, labels 1000 to 1002 and 1011 as
 * "Apple" followed by the number, and otherwise prints the number with invariant culture, so a
 * negative code keeps its minus sign (-999 gives "-999").
 */
using System.Globalization;

namespace ValdaLio.Protocols.Rfb;

/// <summary>
/// The encoding values used in the RFB protocol, with names that include Apple's extensions.
/// </summary>
public static class RfbEncodings
{
	/// <summary>
	/// Each constant here is also an arm in Describe, so a new constant needs its own arm there or
	/// it prints as a bare number.
	/// </summary>
	public const int Raw = 0;
	public const int CopyRect = 1;
	public const int Rre = 2;
	public const int CoRre = 4;
	public const int Hextile = 5;
	public const int Zlib = 6;
	public const int Tight = 7;
	public const int ZlibHex = 8;
	public const int Trle = 15;
	public const int Zrle = 16;
	public const int Zywrle = 17;
	public const int Jpeg = 21;
	public const int Jrle = 22;
	public const int OpenH264 = 50;
	public const int TightPng = -260;
	public const int Cursor = -239;
	public const int DesktopSize = -223;
	public const int QemuExtendedKeyEvent = -258;
	public const int ExtendedDesktopSize = -308;
	public const int Fence = -312;
	public const int ContinuousUpdates = -313;
	public const int ExtendedClipboard = -1063131698;

	/// <summary>
	/// A human readable name for an encoding, which may be an Apple pseudo encoding.
	/// </summary>
	public static string Describe(int encoding) => encoding switch
	{
		Raw => "Raw",
		CopyRect => "CopyRect",
		Rre => "RRE",
		CoRre => "CoRRE",
		Hextile => "Hextile",
		Zlib => "Zlib",
		Tight => "Tight",
		ZlibHex => "ZlibHex",
		Trle => "TRLE",
		Zrle => "ZRLE",
		Zywrle => "ZYWRLE",
		Jpeg => "JPEG",
		Jrle => "JRLE",
		OpenH264 => "Open H.264",
		TightPng => "TightPNG",
		Cursor => "Cursor",
		DesktopSize => "DesktopSize",
		QemuExtendedKeyEvent => "QEMU extended keys",
		ExtendedDesktopSize => "ExtendedDesktopSize",
		Fence => "Fence",
		ContinuousUpdates => "ContinuousUpdates",
		ExtendedClipboard => "ExtendedClipboard",
		>= 1000 and <= 1002 or 1011 => $"Apple {encoding}",
		_ => encoding.ToString(CultureInfo.InvariantCulture),
	};
}
