/*
 * Defines a decoded frame that owns an optional surface, and stream options whose Normalize resets
 * unsupported values to defaults.
 */
using System;

namespace ValdaLio.Core;

public sealed record DecodedVideoFrame(
    int Width, int Height, byte[] Bgra, IVideoSurface? Surface = null) : IDisposable
{
    public void Dispose() => Surface?.Dispose();
}

public sealed record VideoStreamOptions(
    VideoQuality Quality = VideoQuality.Standard,
    int MaxFPS = 60,
    bool Adaptive = true,
    double? BandwidthLimitMbps = null,
    double FixedBitrateMbps = 48)
{
    /// <summary>
    /// Out-of-range values fall back to a default instead of being clamped. MaxFPS 45 becomes 60, a
    /// 250 Mbps limit becomes null, and a fixed rate of 0.05 becomes 48.
    /// </summary>
    public VideoStreamOptions Normalize() => this with
    {
        Quality = Enum.IsDefined(Quality) ? Quality : VideoQuality.Standard,
        MaxFPS = MaxFPS is 30 or 60 ? MaxFPS : 60,
        BandwidthLimitMbps = BandwidthLimitMbps is >= 0.1 and <= 200 ? BandwidthLimitMbps : null,
        FixedBitrateMbps = FixedBitrateMbps is >= 0.1 and <= 200 ? FixedBitrateMbps : 48
    };
}
