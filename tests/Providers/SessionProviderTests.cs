using System.Net;
using System.Net.Sockets;
using ValdaLio.Core;
using ValdaLio.Protocols.Rfb;
using ValdaLio.Stubs;

namespace ValdaLio.Tests.Providers;

/// <summary>
/// The direct and SSH tunnel providers against the Screen Sharing stand-in; the SSH ones go through
/// the loopback sshd that .ci/run starts.
/// </summary>
public sealed class SessionProviderTests : IDisposable
{
    /// <summary>
    /// xUnit builds a fresh instance for each test, so each test gets its own folder and
    /// known_hosts file. Dispose removes the folder with its contents.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("valdalio-providers-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task DirectSessionFillsItsFramebuffer()
    {
        var credentials = new Credentials("alice", "direct-secret");
        await using var mac = StartMac(credentials);

        var result = await new DirectSessionProvider().TryConnectAsync(
            new ConnectionTarget("127.0.0.1", mac.Port), credentials, CancellationToken.None);

        Assert.True(result.Outcome.IsSuccess, result.Outcome.ToString());
        Assert.Equal(ScreenSharingRoute.Direct, result.Route);
        await using var session = result.Session!;
        Assert.Equal(SecurityLevel.Plaintext, session.Security);
        // The first FramebufferChanged completes this. TrySetResult ignores any later updates.
        var changed = new TaskCompletionSource();
        session.FramebufferChanged += (_, _) => changed.TrySetResult();
        session.Start();
        await changed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var framebuffer = session.Framebuffer!;
        // The session's receive loop writes the framebuffer on another thread, so reads happen
        // under its SyncRoot.
        using (framebuffer.SyncRoot.EnterScope())
        {
            // The stand-in's top-left square is a gradient starting at blue 0x80; the next is grey.
            Assert.Equal(new byte[] { 0x80, 0, 0 }, framebuffer.Row(0, 0, 1)[..3].ToArray());
            Assert.Equal(new byte[] { 0x40, 0x40, 0x40 }, framebuffer.Row(64, 0, 1)[..3].ToArray());
        }
    }

    [Fact]
    public async Task DirectToAClosedPortIsRefused()
    {
        // Binding to port 0 takes a free port from the OS. Stopping the listener leaves that port
        // closed, so the connect is refused rather than left waiting.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var result = await new DirectSessionProvider().TryConnectAsync(
            new ConnectionTarget("127.0.0.1", port), new Credentials("alice", "secret"), CancellationToken.None);

        Assert.Null(result.Session);
        Assert.Equal((ConnectOutcomeKind.Refused, ConnectStage.Transport, ScreenSharingRoute.Direct),
            (result.Outcome.Kind, result.Stage, result.Route));
    }

    [Fact]
    public async Task SshTunnelReachesScreenSharingAndRecordsTheHostKey()
    {
        var (sshPort, credentials) = Sshd();
        await using var mac = StartMac(credentials);
        var knownHosts = new KnownHostsStore(Path.Combine(_folder, "known_hosts.json"));

        var result = await new SshTunnelSessionProvider(knownHosts).TryConnectAsync(
            new ConnectionTarget("127.0.0.1", mac.Port, sshPort), credentials, CancellationToken.None);

        Assert.True(result.Outcome.IsSuccess, result.Outcome.ToString());
        Assert.Equal(ScreenSharingRoute.SshTunnel, result.Route);
        await using var session = result.Session!;
        Assert.Equal(SecurityLevel.SshTunnel, session.Security);
        Assert.Equal("Test Mac", session.DesktopName);
        var key = Assert.Single(knownHosts.Load());
        // The key is stored under the SSH port, not the Screen Sharing port.
        Assert.Equal(("127.0.0.1", sshPort), (key.Host, key.Port));
        Assert.NotEmpty(key.Fingerprint);
    }

    [Fact]
    public async Task SshRefusesAChangedHostKey()
    {
        var (sshPort, credentials) = Sshd();
        var knownHosts = new KnownHostsStore(Path.Combine(_folder, "known_hosts.json"));
        // Trusting a different key for this host and port makes the real sshd's key a mismatch.
        knownHosts.Trust("127.0.0.1", sshPort, "ssh-ed25519", "bm90IHRoaXMgaG9zdCdzIGtleQ");

        var result = await new SshTunnelSessionProvider(knownHosts).TryConnectAsync(
            new ConnectionTarget("127.0.0.1", 5900, sshPort), credentials, CancellationToken.None);

        Assert.Null(result.Session);
        Assert.Equal(new ConnectOutcome(ConnectOutcomeKind.SecurityFailure, null, ConnectReason.HostKeyChanged),
            result.Outcome);
        Assert.Equal(ConnectStage.Transport, result.Stage);
    }

    private static ScreenSharingServer StartMac(Credentials credentials)
    {
        var mac = new ScreenSharingServer(0, credentials.UserName, credentials.Password, 128, 64, "Test Mac");
        mac.Start();
        return mac;
    }

    /// <summary>The sshd's port and test account, as .ci/run exports them.</summary>
    private static (int Port, Credentials Credentials) Sshd()
    {
        var port = Environment.GetEnvironmentVariable("VALDALIO_SSH_PORT");
        var user = Environment.GetEnvironmentVariable("VALDALIO_SSH_USER");
        var password = Environment.GetEnvironmentVariable("VALDALIO_SSH_PASSWORD");
        // Assert.Fail throws, so the parse below runs only when all three variables are set. A
        // non-numeric port still throws there.
        if (port is null || user is null || password is null)
            Assert.Fail("The SSH tests need the loopback sshd and test account that .ci/run sets up; "
                + "run `bash .ci/run` (VALDALIO_SSH_PORT, VALDALIO_SSH_USER and VALDALIO_SSH_PASSWORD are unset).");
        return (int.Parse(port), new Credentials(user, password));
    }
}
