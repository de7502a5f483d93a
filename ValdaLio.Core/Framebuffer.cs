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

/// <summary>A rectangle of pixels: its left and top edges and its size.</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;

    public int Bottom => Y + Height;

    public bool IsEmpty => Width <= 0 || Height <= 0;
}

/// <summary>
/// The remote desktop as 4 bytes a pixel in the session's Bgrx32 order. Callers hold
/// <see cref="SyncRoot"/> while they read or write it; <see cref="MarkDirty"/> records what changed
/// for whoever draws it.
/// </summary>
public sealed class Framebuffer(int width, int height)
{
    private PixelRect _dirty;

    public Lock SyncRoot { get; } = new();

    public int Width { get; private set; } = width;

    public int Height { get; private set; } = height;

    public int Stride => Width * 4;

    /// <summary>The pixels, row after row, <see cref="Stride"/> bytes a row.</summary>
    public byte[] Pixels { get; private set; } = new byte[width * height * 4];

    public PixelRect Bounds => new(0, 0, Width, Height);

    /// <summary>The pixels of one row from x, width pixels long.</summary>
    public Span<byte> Row(int x, int y, int width) => Pixels.AsSpan(y * Stride + x * 4, width * 4);

    /// <summary>Copies the rectangle of rect's size at sourceX, sourceY onto rect; the two may overlap.</summary>
    public void CopyRect(int sourceX, int sourceY, PixelRect rect)
    {
        // Rows are copied away from the direction of the move, so no source row is overwritten
        // before it is read; within a row the span copy handles the overlap.
        var downwards = sourceY < rect.Y;
        for (var i = 0; i < rect.Height; i++)
        {
            var row = downwards ? rect.Height - 1 - i : i;
            Row(sourceX, sourceY + row, rect.Width).CopyTo(Row(rect.X, rect.Y + row, rect.Width));
        }
        MarkDirty(rect);
    }

    /// <summary>Changes the size; the new desktop starts black and is dirty as a whole.</summary>
    public void Resize(int width, int height)
    {
        (Width, Height) = (width, height);
        Pixels = new byte[width * height * 4];
        _dirty = Bounds;
    }

    public void MarkDirty(PixelRect rect)
    {
        if (rect.IsEmpty) return;
        _dirty = _dirty.IsEmpty ? rect : new PixelRect(
            Math.Min(_dirty.X, rect.X), Math.Min(_dirty.Y, rect.Y),
            Math.Max(_dirty.Right, rect.Right) - Math.Min(_dirty.X, rect.X),
            Math.Max(_dirty.Bottom, rect.Bottom) - Math.Min(_dirty.Y, rect.Y));
    }

    /// <summary>The area changed since the last call, which is then cleared.</summary>
    public PixelRect TakeDirty()
    {
        var dirty = _dirty;
        _dirty = default;
        return dirty;
    }
}
