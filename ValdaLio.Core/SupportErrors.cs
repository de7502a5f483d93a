/*
 * Gives each support error a fixed code string and ways to attach it to an exception or to a
 * message. SupportErrorException carries a code alongside its message. The constants supply the
 * codes, and Format puts a code in brackets in front of a message. Codes run from ERR001 to ERR113
 * with no gaps or repeats. They fall into three groups: connection failures, disconnection causes
 * and everything else.
 */
using System;

namespace ValdaLio.Core;

/// <summary>
/// Because this derives from InvalidOperationException, existing catch blocks for that type also
/// catch it. The code is kept apart from Message, which stays exactly as passed.
/// </summary>
public sealed class SupportErrorException : InvalidOperationException
{
    /// <summary>
    /// Neither argument is checked. Any code passed in, including one that is not in SupportErrors,
    /// is stored unchanged.
    /// </summary>
    public SupportErrorException(string code, string message)
        : base(message) => Code = code;

    /// <summary>
    /// This is read-only after construction. Message itself holds no code, so pair this with
    /// SupportErrors.Format to build the bracketed text.
    /// </summary>
    public string Code { get; }
}

/// <summary>
/// The codes are const strings, so their values are copied into referencing assemblies at compile
/// time. Changing a value needs those assemblies rebuilt before they see it.
/// </summary>
public static class SupportErrors
{
    /// <summary>
    /// Connection-attempt failures take ERR001 to ERR041. Several causes have separate
    /// ScreenSharing, Direct and plain variants, and each variant has its own code.
    /// </summary>
    public const string ConnectHostNotFound = "ERR001";
    public const string ConnectSshNegotiationFailed = "ERR002";
    public const string ConnectUserNameTooLong = "ERR003";
    public const string ConnectPasswordTooLong = "ERR004";
    public const string ConnectHostKeyChanged = "ERR005";
    public const string ConnectHostKeyChangedWhileConnecting = "ERR006";
    public const string ConnectUnlockRejected = "ERR007";
    public const string ConnectStillLocked = "ERR008";
    public const string ConnectNoAnswerAfterUnlock = "ERR009";
    public const string ConnectSetupConnectionLost = "ERR010";
    public const string ConnectTunnelFailed = "ERR011";
    public const string ConnectNotMacOS = "ERR012";
    public const string ConnectRemoteManagementOn = "ERR013";
    public const string ConnectNotAdministrator = "ERR014";
    public const string ConnectScreenSharingDidNotStart = "ERR015";
    public const string ConnectScreenSharingUnavailable = "ERR016";
    public const string ConnectDestinationRejected = "ERR017";
    public const string ConnectVerificationUnavailable = "ERR018";
    public const string ConnectConnectionClosed = "ERR019";
    public const string ConnectNotScreenSharing = "ERR020";
    public const string ConnectUnsupportedVersion = "ERR021";
    public const string ConnectRefusedBeforeLogin = "ERR022";
    public const string ConnectNoAppleLogin = "ERR023";
    public const string ConnectInvalidServerData = "ERR024";
    public const string ConnectInvalidDesktopSize = "ERR025";
    public const string ConnectAuthFailedScreenSharing = "ERR026";
    public const string ConnectAuthFailed = "ERR027";
    public const string ConnectRefusedDirect = "ERR028";
    public const string ConnectRefused = "ERR029";
    public const string ConnectTimeoutScreenSharing = "ERR030";
    public const string ConnectTimeoutDirect = "ERR031";
    public const string ConnectTimeout = "ERR032";
    public const string ConnectUnreachableScreenSharing = "ERR033";
    public const string ConnectUnreachableDirect = "ERR034";
    public const string ConnectUnreachable = "ERR035";
    public const string ConnectNotSupported = "ERR036";
    public const string ConnectServiceNotRunning = "ERR037";
    public const string ConnectLocked = "ERR038";
    public const string ConnectSecurityFailure = "ERR039";
    public const string ConnectNotEligible = "ERR040";
    /// <summary>
    /// Catch-all for connection failures that no more specific code above covers.
    /// </summary>
    public const string ConnectUnexpected = "ERR041";

    /// <summary>
    /// Disconnection causes take ERR042 to ERR054.
    /// </summary>
    public const string DisconnectRemoteClosed = "ERR042";
    public const string DisconnectConnectionLost = "ERR043";
    public const string DisconnectInvalidScreenData = "ERR044";
    public const string DisconnectCaptureUnavailable = "ERR045";
    public const string DisconnectEncoderFailed = "ERR046";
    public const string DisconnectHardwareUnavailable = "ERR047";
    public const string DisconnectStreamConfigurationRejected = "ERR048";
    public const string DisconnectLoginRejected = "ERR049";
    public const string DisconnectInvalidVideoData = "ERR050";
    public const string DisconnectVideoStreamEnded = "ERR051";
    public const string DisconnectDecodingFailed = "ERR052";
    public const string DisconnectDisplayFailed = "ERR053";
    /// <summary>
    /// Catch-all for disconnections that no more specific code above covers.
    /// </summary>
    public const string DisconnectUnexpected = "ERR054";

    /// <summary>
    /// Everything else takes ERR055 onward. Numbers follow declaration order rather than the name
    /// prefix, so ConnectKnownHostsUnreadable is ERR109 in this block and not in the connection
    /// block.
    /// </summary>
    public const string InvalidAddress = "ERR055";
    public const string EmptyUserName = "ERR056";
    public const string InvalidLink = "ERR057";
    public const string ConnectionBusy = "ERR058";
    public const string InstanceUnresponsive = "ERR059";
    public const string RememberedPasswordFailed = "ERR060";
    public const string RecentStoreFailed = "ERR061";
    public const string UpdatePreferenceFailed = "ERR062";
    public const string ConsentPreferenceFailed = "ERR063";
    public const string LicenseSaveFailed = "ERR064";
    public const string InvalidBitrate = "ERR065";
    public const string FeedbackSubjectInvalid = "ERR066";
    public const string FeedbackDescriptionInvalid = "ERR067";
    public const string FeedbackEmailInvalid = "ERR068";
    public const string FeedbackSendFailed = "ERR069";
    public const string UpdateInstallFailed = "ERR070";
    public const string UpdateDownloadFailed = "ERR071";
    public const string RestartMacFailed = "ERR072";
    public const string BackendLaunchFailed = "ERR073";
    public const string BackendStopped = "ERR074";
    public const string BackendUnavailable = "ERR075";
    public const string BackendProtocolUnsupported = "ERR076";
    public const string BackendCommandFailed = "ERR077";
    public const string LicenseRequired = "ERR078";
    /// <summary>
    /// This is distinct from ConnectUnexpected (ERR041) despite the similar name. Picking the wrong
    /// one changes the code that appears in the formatted text.
    /// </summary>
    public const string ConnectionUnexpected = "ERR079";
    public const string PasswordForgetFailed = "ERR080";
    public const string PasswordMoveFailed = "ERR081";
    public const string ScreenSharingLaunchFailed = "ERR082";
    public const string ScreenSharingHandoffFailed = "ERR083";
    public const string UpdateStartFailed = "ERR084";
    public const string UpdateLocationUnavailable = "ERR085";
    public const string MacUpdateFailed = "ERR086";
    public const string WeakPassword = "ERR087";
    public const string ClipboardSyncFailed = "ERR088";
    public const string VideoTimeout = "ERR089";
    public const string VideoDecoderUnavailable = "ERR090";
    public const string VideoDecoderUnsupported = "ERR091";
    public const string VideoHelperNotBundled = "ERR092";
    public const string VideoHelperInvalid = "ERR093";
    public const string VideoStreamInvalid = "ERR094";
    public const string VideoSshChannelFailed = "ERR095";
    public const string VideoHelperEof = "ERR096";
    public const string VideoStartUnexpected = "ERR097";
    public const string VideoMacUnsupported = "ERR098";
    public const string VideoHelperDeploymentFailed = "ERR099";
    public const string VideoHelperUploadFailed = "ERR100";
    public const string VideoHelperHashMismatch = "ERR101";
    public const string VideoEncoderUnavailable = "ERR102";
    public const string VideoConfigurationUnsupported = "ERR103";
    public const string VideoCaptureUnavailable = "ERR104";
    public const string VideoEncoderFailed = "ERR105";
    public const string VideoProtocolInvalid = "ERR106";
    public const string VideoHelperClosed = "ERR107";
    public const string VideoHelperUnknown = "ERR108";
    public const string ConnectKnownHostsUnreadable = "ERR109";
    public const string CombinedDisplaysUnsupported = "ERR110";
    public const string RestartRequiresAdmin = "ERR111";
    public const string RestartCommandRejected = "ERR112";
    /// <summary>
    /// This is the highest code in use. Reusing or renumbering an existing value would make two
    /// causes share the same bracketed text.
    /// </summary>
    public const string UpdateTranslocated = "ERR113";

    /// <summary>
    /// Builds the display string by putting the code in brackets before the message. For example,
    /// Format(ConnectHostNotFound, "Host not found") yields "[ERR001] Host not found". A null
    /// argument interpolates as empty text, so Format(null, "x") gives "[] x".
    /// </summary>
    public static string Format(string code, string message) => $"[{code}] {message}";
}
