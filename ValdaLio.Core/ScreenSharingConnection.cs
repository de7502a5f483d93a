namespace ValdaLio.Core;

/// <summary>A live Screen Sharing connection: how to reach the server it connected to, how it got there, and the <see cref="IDisposable"/> that keeps an SSH tunnel up for as long as the session needs one.</summary>
public sealed class ScreenSharingConnection(string host, int port, ScreenSharingRoute route, IDisposable? tunnel = null) : IAsyncDisposable
{
	/// <summary>
	/// Null when the session connected directly. It is also set to null once the tunnel has been
	/// handed off for disposal.
	/// </summary>
	private IDisposable? _tunnel = tunnel;

	/// <summary>The host the session is connected to - a tunnel end, or the Screen Sharing server itself.</summary>
	public string Host { get; } = host;

	/// <summary>The port the session is connected to, on <see cref="Host"/>.</summary>
	public int Port { get; } = port;

	/// <summary>How the session reached the server - directly, or through an SSH tunnel.</summary>
	public ScreenSharingRoute Route { get; } = route;

	public ValueTask DisposeAsync()
	{
		// Exchange makes the tunnel's Dispose run at most once, even when DisposeAsync is called
		// again or concurrently. Later calls complete immediately.
		var tunnel = Interlocked.Exchange(ref _tunnel, null);
		// The tunnel's synchronous Dispose runs on the thread pool, so disposing from a UI thread
		// doesn't block on tearing down the SSH tunnel.
		return tunnel is null ? ValueTask.CompletedTask : new ValueTask(Task.Run(tunnel.Dispose));
	}
}

/// <summary>The result of <see cref="IScreenSharingTransport.OpenTunnelAsync"/>.</summary>
public sealed record ScreenSharingResult(ConnectOutcome Outcome, ScreenSharingConnection? Connection = null);
