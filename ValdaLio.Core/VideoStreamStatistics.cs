namespace ValdaLio.Core;

/// <summary>
/// Debug counters for one session's video stream.
/// </summary>
/// <param name="TargetBitrate">The encoder's rate-control target in bits/s.</param>
/// <param name="EffectiveBitrate">The encoder's actual average bit rate in bits/s.</param>
/// <param name="MaxFPS">The frame-rate ceiling of the active quality.</param>
/// <param name="FPS">The viewer's observed frame-completion rate.</param>
/// <param name="FramesInFlight">Frames submitted but not yet acknowledged.</param>
/// <param name="BytesInFlight">Encoded payload bytes of those in-flight frames.</param>
/// <param name="DroppedFrames">Cumulative encoded-frame drops in this session.</param>
/// <param name="RoundTripMicroseconds">Latest host-to-viewer-acknowledgement round trip.</param>
/// <param name="AckMicroseconds">Latest viewer decode and screen-update cost before the acknowledgement returns.</param>
/// <param name="LimitingFactor">The dominant reason the effective bitrate or FPS sits below its ceiling.</param>
public sealed record VideoStreamStatistics(
    int TargetBitrate,
    int EffectiveBitrate,
    int MaxFPS,
    int FPS,
    int FramesInFlight,
    long BytesInFlight,
    long DroppedFrames,
    long RoundTripMicroseconds,
    long AckMicroseconds,
    string LimitingFactor);
