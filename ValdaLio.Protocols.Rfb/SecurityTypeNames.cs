namespace ValdaLio.Protocols.Rfb;

/// <summary>
/// Names for the RFB security types, including Apple's handshake.
/// </summary>
public static class SecurityTypeNames
{
	/// <summary>
	/// Byte values not matched below come back as "unknown" rather than throwing.
	/// </summary>
	public static string Describe(byte type) => type switch
	{
		1 => "None",
		2 => "VNC password",
		5 => "RA2",
		6 => "RA2ne",
		16 => "Tight",
		18 => "TLS",
		19 => "VeNCrypt",
		30 => "Apple Diffie-Hellman",
		>= 31 and <= 35 => "Apple, undocumented",
		_ => "unknown",
	};
}
