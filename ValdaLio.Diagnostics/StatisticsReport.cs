/*
 * Turns cumulative session counters into a rolling window of per-interval samples and saves that
 * window as a small JSON report. SessionStatisticsRecorder compares each Record call with the
 * previous call's totals to get rates and per-interval durations, and Finish snapshots the window.
 * StatisticsReportStore writes the report through a temporary file and validates it on Load,
 * returning null when the file is missing or invalid.
 */
namespace ValdaLio.Diagnostics;

using ValdaLio.Core;

#pragma warning disable CA1515
public sealed record StatisticsSample(double Seconds, double IntervalSeconds, int Width, int Height, double ReceivedMbps, double UpdatesPerSecond, double RenderedFramesPerSecond, double WaitingMilliseconds, double ReceivingMilliseconds, double DecodingMilliseconds, double CaptureMilliseconds, double EncodingMilliseconds, double CaptureToOutputMilliseconds, double DrawingMilliseconds, bool Video, int? TargetBitrate, int? EffectiveBitrate, int? MaxFPS, int? FPS, int? FramesInFlight, long? BytesInFlight, long? DroppedFrames, long? RoundTripMicroseconds, long? AckMicroseconds);

public sealed record StatisticsReport(int Version, DateTimeOffset EndedAt, DisconnectReason Reason, StatisticsSample[] Samples);

public sealed class SessionStatisticsRecorder
{
	private readonly Queue<StatisticsSample> _samples = new();
	private SessionStatistics? _previous;
	private TimeSpan _previousAt;
	private long _previousRenders;
	private TimeSpan _previousDrawing;

	public void Record(TimeSpan elapsed, SessionStatistics current, int width, int height, long renders, TimeSpan drawing)
	{
		// Removes samples whose interval began more than 30 seconds ago; at elapsed 100 s, a
		// sample at 70 s covering 1 s began at 69 s and is dropped.
		while (_samples.TryPeek(out var oldest) && oldest.Seconds - oldest.IntervalSeconds < elapsed.TotalSeconds - 30)
			_samples.Dequeue();
		var previous = _previous;
		// The first call only sets the baseline, and a non-advancing elapsed time also adds no
		// sample.
		if (previous != null && elapsed > _previousAt)
		{
			var interval = (elapsed - _previousAt).TotalSeconds;
			var video = current.VideoStream;
			// A gap over 30 seconds adds no sample but still advances the baseline. For example,
			// 2,500,000 new bytes over 2 s gives 2,500,000 × 8 / 2 / 1,000,000 = 10 Mbps. Counters
			// that decrease clamp the rates to zero, while duration deltas are not clamped.
			if (interval <= 30)
				_samples.Enqueue(new(
					elapsed.TotalSeconds, interval, width, height,
					Math.Max(0L, current.BytesReceived - previous.BytesReceived) * 8 / interval / 1_000_000,
					Math.Max(0L, current.Updates - previous.Updates) / interval,
					Math.Max(0L, renders - _previousRenders) / interval,
					(current.WaitingForServer - previous.WaitingForServer).TotalMilliseconds,
					(current.ReceivingUpdates - previous.ReceivingUpdates).TotalMilliseconds,
					(current.Decoding - previous.Decoding).TotalMilliseconds,
					(current.Capture - previous.Capture).TotalMilliseconds,
					(current.Encoding - previous.Encoding).TotalMilliseconds,
					(current.CaptureToOutput - previous.CaptureToOutput).TotalMilliseconds,
					(drawing - _previousDrawing).TotalMilliseconds,
					current.VideoDecoder != null,
					video?.TargetBitrate, video?.EffectiveBitrate, video?.MaxFPS, video?.FPS, video?.FramesInFlight,
					video?.BytesInFlight, video?.DroppedFrames, video?.RoundTripMicroseconds, video?.AckMicroseconds));
			// Caps the window at 31 samples, the same limit Load enforces.
			while (_samples.Count > 31)
				_samples.Dequeue();
		}
		_previous = current;
		_previousAt = elapsed;
		_previousRenders = renders;
		_previousDrawing = drawing;
	}

	public StatisticsReport Finish(DisconnectReason reason)
		=> new(1, DateTimeOffset.UtcNow, reason, [.. _samples]);
}

public sealed class StatisticsReportStore(string path)
{
	private readonly string _path = path;

	public static StatisticsReportStore Default { get; } = new(Path.Combine(AppStorage.Directory, "last-session-statistics.json"));

	public void Save(StatisticsReport report)
	{
		// A fresh name per call keeps concurrent saves from sharing a temporary file.
		var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
			File.WriteAllBytes(temp, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(report));
			File.Move(temp, _path, true);
		}
		finally
		{
			// Cleans up the temporary file if writing or moving failed.
			if (File.Exists(temp)) File.Delete(temp);
		}
	}

	public StatisticsReport? Load()
	{
		try
		{
			// A missing file throws FileNotFoundException, an IOException, so Load returns null.
			if (new FileInfo(_path).Length > 128 * 1024)
				return null;
			var report = System.Text.Json.JsonSerializer.Deserialize<StatisticsReport>(File.ReadAllBytes(_path));
			// Accepts only version 1, a defined reason, and at most 31 samples with none null.
			return report?.Version == 1 && report.Samples is { Length: <= 31 } && Enum.IsDefined(report.Reason) && report.Samples.All(s => s != null) ? report : null;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or System.Text.Json.JsonException) { return null; }
	}
}
#pragma warning restore CA1515
