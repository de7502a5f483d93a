namespace ValdaLio.Core;

/// <summary>Optional per-transport diagnostics - cheap to call at UI frequency, unlike <see cref="IRemoteSession.GetStatistics"/>, which also walks the transport's encoding-usage dictionary.</summary>
public interface ITransportDiagnostics
{
	/// <summary>The transport's short name - <c>"RFB"</c> or a Screen Sharing capture codec - shown in the diagnostics HUD.</summary>
	string Name { get; }

	/// <summary>How fast the transport is decrypting the server's stream right now, in bytes per second, or <see langword="null"/> if it doesn't track this.</summary>
	double? DecryptionBytesPerSecond { get; }

	/// <summary>A short, one-time note about how this session is set up, or <see langword="null"/> when there's nothing worth mentioning.</summary>
	string? Notice => null;
}

/// <summary>Event payload for <see cref="IRemoteSession.Closed"/>.</summary>
public sealed class SessionClosedEventArgs(string? error, DisconnectReason reason = DisconnectReason.Unexpected) : EventArgs
{
	/// <summary>A human-readable reason, or <see langword="null"/> for a clean end. Passwords are redacted on the way in.</summary>
	public string? Error { get; } = PasswordRedactor.Redact(error);

	/// <summary>Why the session ended. See <see cref="DisconnectReason.None"/>.</summary>
	public DisconnectReason Reason { get; } = error is null ? DisconnectReason.None : reason;
}

/// <summary>An active, framing-agnostic remote-desktop session that any UI is written against.</summary>
public interface IRemoteSession : IAsyncDisposable
{
	/// <summary>How this session's connection is protected.</summary>
	SecurityLevel Security { get; }

	/// <summary>The remote desktop's name, once the session reports one.</summary>
	string? DesktopName { get; }

	/// <summary>The remote server's own version banner, once the session reports one.</summary>
	string? ServerDescription { get; }

	/// <summary>The session's decoded desktop, for whoever created the session to draw.</summary>
	Framebuffer? Framebuffer { get; }

	/// <summary>The remote cursor's current shape, if this transport reports one - <see langword="null"/> when it doesn't, or before the first report. Read it whenever <see cref="CursorChanged"/> fires.</summary>
	CursorShape? Cursor { get; }

	/// <summary>Raised whenever <see cref="Framebuffer"/>'s pixels change, from another thread.</summary>
	event EventHandler? FramebufferChanged;

	/// <summary>Raised whenever <see cref="Cursor"/>'s shape changes, from another thread.</summary>
	event EventHandler? CursorChanged;

	/// <summary>Raised when the session ends.</summary>
	event EventHandler<SessionClosedEventArgs>? Closed;

	/// <summary>Opens the connection.</summary>
	void Start();

	/// <summary>Sends pointer movement and button state.</summary>
	void SendPointer(int x, int y, PointerButtons buttons);

	/// <summary>Sends one key press or release: an X11 keysym, or a Screen Sharing <c>SSChar</c> Unicode-character value, depending on the transport.</summary>
	void SendKey(uint keysym, bool pressed);

	/// <summary>Two-way clipboard sync, when the transport supports it at all.</summary>
	IRemoteClipboard? Clipboard { get; }

	/// <summary>Whether <see cref="Cursor"/> reliably reflects the remote pointer. <see langword="false"/> for a transport that doesn't track this.</summary>
	bool HasReliableCursor => false;

	/// <summary>Remote power control, when the transport supports it at all.</summary>
	IRemotePower? Power => null;

	/// <summary>An immutable snapshot of this session's current bandwidth usage.</summary>
	SessionStatistics GetStatistics();

	/// <summary>Optional, UI-facing explanation of how this session is currently protected. <see langword="null"/> when there's nothing worth surfacing.</summary>
	string? Notice => null;
}
