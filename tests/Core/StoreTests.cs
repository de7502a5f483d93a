using ValdaLio.Core;

namespace ValdaLio.Tests.Core;

public sealed class StoreTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private static readonly DateTimeOffset T0 = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    private string File(string name) => Path.Combine(_dir, name);

    private static RecentConnection Recent(string address, int minute, string? name = null, string user = "alice") =>
        new(address, user, T0.AddMinutes(minute), SecurityLevel.SshTunnel, Name: name);

    [Fact]
    public void RecentsAreNewestFirstAndReconnectReplacesKeepingName()
    {
        var store = new RecentConnectionsStore(File("recents.json"));
        store.Add(Recent("a.local", 1, "Office"));
        store.Add(Recent("b.local", 2));
        store.Add(Recent("A.LOCAL", 3, user: "ALICE"));

        var recents = store.Load();

        Assert.Equal(["A.LOCAL", "b.local"], recents.Select(r => r.Address));
        Assert.Equal("Office", recents[0].Name);
    }

    [Fact]
    public void RecentsKeepAtMost20AndReplaceAndRemove()
    {
        var store = new RecentConnectionsStore(File("recents.json"));
        for (var i = 0; i < 22; i++) store.Add(Recent($"h{i}.local", i));
        store.Replace(Recent("h21.local", 21), Recent("new.local", 30));
        store.Remove(Recent("H20.local", 0));

        var recents = store.Load();

        Assert.Equal(19, recents.Count);
        Assert.Equal(["new.local", "h19.local"], recents.Take(2).Select(r => r.Address));
        Assert.Equal("h2.local", recents[^1].Address);
    }

    [Theory]
    [InlineData("  Office  ", "Office")]
    [InlineData("   ", null)]
    [InlineData("A.local", null)]
    [InlineData("NEW.local", null)]
    public void EditDropsNamesThatRestateTheAddress(string name, string? expected)
    {
        var edited = Recent("a.local", 5, "Old").Edit("new.local", "bob", name);

        Assert.Equal(Recent("new.local", 5, expected, "bob"), edited);
    }

    [Fact]
    public void PinsOnlyRiseIgnoreCaseAndCanBeRemoved()
    {
        var pins = new PinStore(File("pins.json"));
        pins.Raise("Mac.local", SecurityLevel.EndToEnd);
        pins.Raise("mac.LOCAL", SecurityLevel.Plaintext);

        Assert.Equal(SecurityLevel.EndToEnd, pins.Get("MAC.local"));
        pins.Remove("mac.local");
        Assert.Null(pins.Get("Mac.local"));
    }

    [Fact]
    public void KnownHostsTrustOnFirstUseOnly()
    {
        var store = new KnownHostsStore(File("known_hosts.json"));
        Assert.Equal(HostKeyStatus.Unknown, store.Check("mac.local", 22, "ssh-ed25519", "SHA256:ab"));

        store.Trust("mac.local", 22, "ssh-ed25519", "SHA256:ab");

        Assert.Equal(HostKeyStatus.Trusted, store.Check("MAC.local", 22, "ssh-ed25519", "SHA256:ab"));
        Assert.Equal(HostKeyStatus.Changed, store.Check("mac.local", 22, "ssh-ed25519", "SHA256:AB"));
        Assert.Equal(HostKeyStatus.Unknown, store.Check("mac.local", 2222, "ssh-ed25519", "SHA256:ab"));
        Assert.Throws<InvalidOperationException>(() => store.Trust("mac.local", 22, "ssh-ed25519", "SHA256:cd"));
    }

    [Fact]
    public void DamagedKnownHostsThrows()
    {
        Directory.CreateDirectory(_dir);
        System.IO.File.WriteAllText(File("known_hosts.json"), "[{");

        Assert.Throws<InvalidDataException>(() =>
            new KnownHostsStore(File("known_hosts.json")).Check("mac.local", 22, "ssh-ed25519", "SHA256:ab"));
    }

    [Fact]
    public void ViewerSettingsArePerHostIgnoringCase()
    {
        var store = new ViewerSettingsStore(File("viewer.json"));
        var settings = new ViewerSettings(WinIsCommand: true, ScrollClicksPerNotch: 40);
        store.Set("Mac.local", settings);

        Assert.Equal(settings, store.Get("mac.LOCAL"));
        Assert.Equal(new ViewerSettings(), store.Get("other.local"));
        System.IO.File.WriteAllText(File("viewer.json"), "{oops");
        Assert.Equal(new ViewerSettings(), store.Get("mac.local"));
    }

    [Fact]
    public void StreamOptionsReplaceOutOfRangeValuesWithDefaults()
    {
        var valid = new VideoStreamOptions(VideoQuality.Higher, 30, false, 10, 20);

        Assert.Equal(valid, new ViewerSettings(Video: valid).StreamOptions);
        Assert.Equal(new VideoStreamOptions(Adaptive: false),
            new ViewerSettings(Video: new((VideoQuality)9, 45, false, 0.05, 250)).StreamOptions);
    }

    [Fact]
    public void LicenseAskedAgainOnlyWhenAgreementChanges()
    {
        var store = new LicenseAcceptanceStore(File("license.sha256"));
        Assert.False(store.HasAccepted("Terms\nv1"));

        store.Accept("Terms\r\nv1");

        Assert.True(store.HasAccepted("Terms\nv1"));
        Assert.False(store.HasAccepted("Terms\nv2"));
    }

    [Fact]
    public void AutomaticUpdatesDefaultOnAndFollowSaves()
    {
        var store = new AutomaticUpdatesStore(File("updates.txt"));
        Assert.True(store.Load());
        store.Save(false);
        Assert.False(store.Load());
        store.Save(true);
        Assert.True(store.Load());
        Assert.Single(Directory.GetFiles(_dir));
    }

    [Fact]
    public void UpdateAttemptIsNotRetriedForRecordedVersion()
    {
        var store = new UpdateAttemptStore(File("attempt.txt"));
        Assert.True(store.ShouldTry("1.2.0"));
        store.Record("1.2.0");
        Assert.False(store.ShouldTry("1.2.0"));
        Assert.True(store.ShouldTry("1.3.0"));
    }

    [Fact]
    public void ErrorReportingConsentIsNullUntilSaved()
    {
        var store = new ErrorReportingConsentStore(File("consent.txt"));
        Assert.Null(store.Load());
        store.Save(true);
        Assert.True(store.Load());
        store.Save(false);
        Assert.False(store.Load());
    }
}
