using ValdaLio.Core;
using ValdaLio.Diagnostics;

namespace ValdaLio.Tests.Diagnostics;

public sealed class StatisticsTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    private static SessionStatistics Stats(long bytes, long updates) =>
        new(bytes, updates, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, new Dictionary<string, long>());

    [Fact]
    public void RecorderGivesRatesOverTheInterval()
    {
        var recorder = new SessionStatisticsRecorder();
        recorder.Record(TimeSpan.FromSeconds(1), Stats(1_000, 3), 800, 600, 5, TimeSpan.Zero);
        recorder.Record(TimeSpan.FromSeconds(3), Stats(2_001_000, 13), 800, 600, 9, TimeSpan.FromMilliseconds(7));

        var sample = Assert.Single(recorder.Finish(DisconnectReason.None).Samples);

        Assert.Equal((3d, 2d, 8d, 5d, 2d, 7d), (sample.Seconds, sample.IntervalSeconds, sample.ReceivedMbps,
            sample.UpdatesPerSecond, sample.RenderedFramesPerSecond, sample.DrawingMilliseconds));
    }

    [Theory]
    [InlineData(1.0, 30)]
    [InlineData(0.5, 31)]
    public void RecorderKeepsThirtySecondsAndAtMost31Samples(double step, int expected)
    {
        var recorder = new SessionStatisticsRecorder();
        for (var t = 0.0; t <= 40; t += step)
            recorder.Record(TimeSpan.FromSeconds(t), Stats(0, 0), 1, 1, 0, TimeSpan.Zero);

        Assert.Equal(expected, recorder.Finish(DisconnectReason.None).Samples.Length);
    }

    [Fact]
    public void ReportStoreRoundTrips()
    {
        var recorder = new SessionStatisticsRecorder();
        recorder.Record(TimeSpan.Zero, Stats(0, 0), 1, 1, 0, TimeSpan.Zero);
        recorder.Record(TimeSpan.FromSeconds(1), Stats(10, 1), 1, 1, 1, TimeSpan.Zero);
        var report = recorder.Finish(DisconnectReason.DecodingFailed);
        var store = new StatisticsReportStore(Path.Combine(_dir, "stats.json"));

        store.Save(report);
        var loaded = store.Load()!;

        Assert.Equal((report.EndedAt, report.Reason), (loaded.EndedAt, loaded.Reason));
        Assert.Equal(report.Samples, loaded.Samples);
    }

    [Theory]
    [InlineData("{\"Version\":1,\"Reason\":0,\"Samples\":[]}", 131_072)]
    [InlineData("{\"Version\":1,\"Reason\":0,\"Samples\":[", 0)]
    [InlineData("{\"Version\":2,\"Reason\":0,\"Samples\":[]}", 0)]
    [InlineData("{\"Version\":1,\"Reason\":99,\"Samples\":[]}", 0)]
    [InlineData("{\"Version\":1,\"Reason\":0,\"Samples\":[null]}", 0)]
    public void OversizedOrInvalidReportsReadAsNull(string json, int padding)
    {
        Directory.CreateDirectory(_dir);
        var path = Path.Combine(_dir, "stats.json");
        File.WriteAllText(path, json + new string(' ', padding));

        Assert.Null(new StatisticsReportStore(path).Load());
    }
}
