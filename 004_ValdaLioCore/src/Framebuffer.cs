namespace ValdaLio.Core;

/// <summary>The remote cursor's shape: straight, non-premultiplied BGRA pixels with its hotspot position.</summary>
public sealed record CursorShape(int Width, int Height, int HotspotX, int HotspotY, byte[] Bgra);

/// <summary>An immutable snapshot of bytes and time spent while a remote session is active.</summary>
/// <param name="Transport">The transport in use - <c>"RFB"</c>, or a Screen Sharing capture codec. <see langword="null"/> if the session hasn't reported one.</param>
/// <param name="DecryptionBytesPerSecond">How fast an Apple Screen Sharing session is decrypting the server's stream, in bytes per second. <see langword="null"/> when the transport doesn't report anything comparable, or hasn't yet.</param>
/// <param name="Capture">How long the server spends capturing the screen for each frame it sends. Zero when the transport doesn't report it.</param>
/// <param name="Encoding">How long the server spends encoding each frame. Zero when the transport doesn't report it.</param>
/// <param name="CaptureToOutput">How long a captured screen change takes to reach the screen again, when the transport can tell. Zero when it can't.</param>
/// <param name="VideoDecoder">The H.264 video state, when a Screen Sharing session is using video.</param>
/// <param name="VideoStream">The H.264 video stream counters and state, when a Screen Sharing session is using video.</param>
public sealed record SessionStatistics(
	long BytesReceived,
	long Updates,
	TimeSpan WaitingForServer,
	TimeSpan ReceivingUpdates,
	TimeSpan Decoding,
	IReadOnlyDictionary<string, long> BytesByEncoding,
	string? Transport = null,
	double? DecryptionBytesPerSecond = null,
	TimeSpan Capture = default,
	TimeSpan Encoding = default,
	TimeSpan CaptureToOutput = default,
	string? VideoDecoder = null,
	VideoStreamStatistics? VideoStream = null);
