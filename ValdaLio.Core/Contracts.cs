namespace ValdaLio.Core;

/// <summary>
/// A Success outcome alone means the session opened; every other member is a kind of failure, and
/// Cancelled is the user's choice.
/// </summary>
public enum ConnectOutcomeKind
{
    Success,
    NotSupported,
    Unreachable,
    Refused,
    Timeout,
    AuthFailed,
    ServiceNotRunning,
    Locked,
    SecurityFailure,
    Cancelled,
    NotEligible,
}

/// <summary>
/// Gives the detail under an outcome kind; Unspecified is for outcomes that carry no further cause.
/// </summary>
public enum ConnectReason
{
    Unspecified,
    HostNotFound,
    SshNegotiationFailed,
    ConnectionClosed,
    UserNameTooLong,
    PasswordTooLong,
    NotScreenSharing,
    UnsupportedVersion,
    RefusedBeforeLogin,
    NoAppleLogin,
    InvalidServerData,
    InvalidDesktopSize,
    TunnelFailed,
    SetupConnectionLost,
    HostKeyDeclined,
    HostKeyChanged,
    HostKeyChangedWhileConnecting,
    KnownHostsUnreadable,
    UnlockRejected,
    StillLocked,
    NoAnswerAfterUnlock,
    NotMacOS,
    RemoteManagementOn,
    NotAdministrator,
    ScreenSharingDidNotStart,
    DestinationRejected,
    VerificationUnavailable,
    ScreenSharingUnavailable,
}

/// <summary>
/// Tells which phase failed, the SSH or network transport or the Screen Sharing session it carries.
/// </summary>
public enum ConnectStage
{
    Transport,
    ScreenSharing,
}

/// <summary>
/// Milestones arrive roughly in connection order; the Prompt, Accepted and Declined triples record
/// one operator decision each.
/// </summary>
public enum ConnectionMilestone
{
    Started,
    DestinationVerification,
    SshHostKey,
    SshLogin,
    ScreenSharingCheck,
    EnhancedProtocolSetup,
    EnhancedProtocolFirstFrame,
    EnhancedProtocolFallback,
    CursorSetup,
    TunnelOpening,
    TunnelConnected,
    DirectConnecting,
    DirectConnected,
    RfbNegotiation,
    RfbAuthentication,
    RfbInitialization,
    DowngradePrompt,
    DowngradeAccepted,
    DowngradeDeclined,
    FileVaultPrompt,
    FileVaultAccepted,
    FileVaultDeclined,
    Completed,
    UnexpectedFailure,
    SessionClosed,
}

/// <summary>
/// None stands for a session that ended normally, so callers can tell a clean close from a failure.
/// </summary>
public enum DisconnectReason
{
    /// <summary><c>SessionClosedEventArgs.Error</c> is <see langword="null"/>: a clean end.</summary>
    None,
    RemoteClosed,
    ConnectionLost,
    InvalidScreenData,
    CaptureUnavailable,
    EncoderFailed,
    HardwareUnavailable,
    StreamConfigurationRejected,
    LoginRejected,
    InvalidVideoData,
    VideoStreamEnded,
    DecodingFailed,
    DisplayFailed,
    /// <summary>Anything without a dedicated case above.</summary>
    Unexpected,
}

/// <summary>
/// Ordered from weakest to strongest protection of the session traffic.
/// </summary>
public enum SecurityLevel
{
    Plaintext,
    SshTunnel,
    EndToEnd,
}

/// <summary>
/// VNC pointer-button state: RFB's PointerEvent button mask
/// (bit 0 = left, bit 1 = middle, bit 2 = right) plus wheel bits
/// (bit 3 = up, 4 = down, 5 = left, 6 = right).
/// </summary>
[Flags]
public enum PointerButtons : byte
{
    /// <summary>
    /// Bits 3 to 6 follow the common RFB wheel convention, in which a wheel step is sent as a press
    /// and release of that bit.
    /// </summary>
    None = 0,
    Left = 1 << 0,
    Middle = 1 << 1,
    Right = 1 << 2,
    WheelUp = 1 << 3,
    WheelDown = 1 << 4,
    WheelLeft = 1 << 5,
    WheelRight = 1 << 6,
}

public interface ISessionProvider
{
    string Name { get; }

    Task<SessionResult> TryConnectAsync(
        ConnectionTarget target,
        Credentials credentials,
        CancellationToken cancellationToken);
}

/// <summary>
/// How diagnostic progress reaches the caller. The session reports the facts it
/// already owns; the caller owns formatting, destinations and retention.
///
/// <para>
/// The notification thread is unspecified. UI, logging, and clipboard
/// consumers must dispatch or serialize onto their own destination before
/// using shared resources.
/// </para>
/// </summary>
public interface IConnectionDiagnostics
{
    /// <summary>
    /// Outcome and error are optional; milestones such as UnexpectedFailure or Completed are the
    /// ones expected to carry them.
    /// </summary>
    void Record(ConnectionMilestone milestone, ConnectOutcome? outcome = null, Exception? error = null);
}

/// <summary>
/// The verification service's answer for a destination: approved with the address the tunnel must
/// reach, rejected with a reason, or neither when the service gave no answer.
/// </summary>
public sealed record DestinationVerdict(bool IsApproved, bool IsRejected, string? Reason = null,
    System.Net.IPAddress? Address = null);

public interface IDestinationVerifier
{
    Task<DestinationVerdict> VerifyAsync(string host, CancellationToken cancellationToken);
}

public interface IScreenSharingTransport
{
    /// <summary>
    /// Returns whether the host's Screen Sharing answers directly, which decides between the Direct
    /// and SshTunnel routes.
    /// </summary>
    Task<bool> ProbeDirectAsync(ConnectionTarget target, CancellationToken cancellationToken);

    Task<ScreenSharingResult> OpenTunnelAsync(
        ConnectionTarget target,
        Credentials credentials,
        CancellationToken cancellationToken);
}

/// <summary>
/// Reads and writes the <b>remote account's</b> own clipboard.
/// </summary>
public interface IRemoteClipboard
{
    /// <summary>The remote account's clipboard text, or <c>null</c> when it cannot be read.</summary>
    Task<string?> ReadTextAsync(CancellationToken cancellationToken);
    /// <summary>Replaces those contents with <paramref name="text"/>.</summary>
    Task WriteTextAsync(string text, CancellationToken cancellationToken);
}

/// <summary>The remote host's cursor shape and its changes.</summary>
public interface IRemoteCursorSource
{
    CursorShape Cursor { get; }

    event EventHandler? CursorChanged;
}

public interface IRemoteCursorTransport
{
    /// <summary>
    /// Null when this transport cannot supply the remote cursor shape.
    /// </summary>
    IRemoteCursorSource? CursorSource { get; }
}

/// <summary>
/// Asks the remote host to restart.
/// </summary>
public interface IRemotePower
{
    Task RestartAsync(CancellationToken cancellationToken);
}

/// <summary>
/// macOS-host setup: makes a locked host reachable for Screen Sharing.
/// </summary>
public interface IMacSetup
{
    Task<ConnectOutcome> UnlockAsync(
        ConnectionTarget target,
        Credentials credentials,
        IProgress<string>? progress,
        CancellationToken cancellationToken);
}

/// <summary>
/// Operator-facing decisions the session cannot make on its own. A cancelled
/// or unanswerable prompt is a denial.
/// </summary>
public interface IConnectionPrompts
{
    /// <summary>
    /// Returning false, or cancelling, keeps the stronger security level and ends the attempt.
    /// </summary>
    Task<bool> ConfirmDowngradeAsync(DowngradeRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Asks whether the host may be unlocked. <paramref name="host"/> names the host being connected to.
    /// </summary>
    Task<bool> ConfirmUnlockAsync(string host, CancellationToken cancellationToken);
}

/// <summary>
/// Source adapter feeding the session video transport.
/// </summary>
public interface IVideoSurfaceSource
{
    /// <summary>
    /// Null means no platform surface is available right now; the caller owns the returned surface
    /// and must dispose it.
    /// </summary>
    IVideoSurface? AcquireVideoSurface();

    void RequestSoftwareVideo();
}

/// <summary>Lifetime owner for one platform view of a video surface.</summary>
public interface IVideoSurface : IDisposable
{
    /// <summary>Creates another ownership token for the same surface.</summary>
    IVideoSurface Retain();
}

/// <summary>
/// Abstraction boundary for turning coded video into CPU-accessible pixels.
/// </summary>
public interface IVideoDecoder : IDisposable
{
    string Name { get; }

    /// <summary>
    /// Has to be called before Decode and again whenever the coded frame size changes.
    /// </summary>
    void Configure(int width, int height);

    /// <summary>
    /// The input is Annex B byte-stream data; keyframe tells the decoder the frame can be decoded
    /// with no earlier frames.
    /// </summary>
    DecodedVideoFrame Decode(ReadOnlySpan<byte> annexB, ulong timestampMicroseconds, bool keyframe);
}

/// <summary>
/// Optional refinement of <see cref="IVideoDecoder"/>: stop using hardware decoding.
/// </summary>
public interface IVideoDecoderFallback
{
    /// <summary>
    /// Callers check for this interface on a decoder and call it after a hardware failure, then
    /// keep decoding in software.
    /// </summary>
    void DisableHardware();
}

/// <summary>
/// Reads and changes the options of the active video stream.
/// </summary>
public interface IVideoStreamControl
{
    /// <summary>The active producer's last applied stream options.</summary>
    VideoStreamOptions VideoOptions { get; }

    void UpdateVideoOptions(VideoStreamOptions options);
}

public enum ScreenSharingRoute
{
    Direct,
    SshTunnel,
}

/// <summary>Host-key trust state.</summary>
public enum HostKeyStatus
{
    Unknown,
    Trusted,
    Changed,
}

public enum VideoQuality
{
    Standard,
    Higher,
    LowBandwidth,
}
