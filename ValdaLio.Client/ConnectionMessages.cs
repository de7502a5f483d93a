/*
 * Turns connection outcomes and session-close reasons into user-facing messages, each with a
 * support code, a title, advice and an optional one-line detail. Describe skips successful and
 * cancelled outcomes. Otherwise it asks Text for wording, which first matches the specific reason
 * and then falls back to the outcome kind, refined by connection stage and route. Detail is
 * attached only when the chosen entry asks for it, and always passes through Sanitize.
 * DescribeDowngrade and DescribeDisconnect build the same record type in the same way, and the
 * class also holds fixed strings for link, busy, user-name and short-password prompts.
 */
using ValdaLio.Core;

namespace ValdaLio.Client;

/// <summary>
/// Code defaults to ERR041, the same code as the generic fallback in Text, so a message built
/// without a code reads as an unspecific connection failure. Builders in this class sanitize
/// Details before it reaches the record. The record itself does not check it.
/// </summary>
public sealed record ConnectionMessage(
	string Title,
	string Advice,
	string? Details = null,
	string Code = "ERR041")
{
	/// <summary>
	/// Computed on every read from Code and Title, so a changed Code through a with-expression is
	/// reflected without rebuilding the title.
	/// </summary>
	public string DisplayTitle => SupportErrors.Format(Code, Title);
}

/// <summary>
/// The defaults 5900 and 22 apply whenever only a host is known, as in DescribeDowngrade. A null
/// UserName makes the administrator message say "This account" instead of a name.
/// </summary>
public sealed record ConnectionContext(
	string Host,
	int VncPort = 5900,
	int SshPort = 22,
	string? UserName = null)
{
	/// <summary>
	/// Host and both ports come from the target, but the user name comes only from the caller's
	/// argument.
	/// </summary>
	public static ConnectionContext From(ConnectionTarget target, string? userName = null) =>
		new(target.Host, target.VncPort, target.SshPort, userName);
}

public static class ConnectionMessages
{
	public const string LinkInvalid =
		"This connection link is invalid. Use valdalio://host or valdalio://user@host:port.";

	public const string Busy =
		"ValdaLio is already connecting. Open this link again when the current attempt finishes.";

	public const string EmptyUserName = "Enter the username of an account on the Mac.";
	/// <summary>
	/// Used both as the comparison threshold and inside the warning text, so the stated minimum
	/// always matches the check.
	/// </summary>
	public const int SecurePasswordLength = 10;

	/// <summary>
	/// Private fragments interpolated into several advice strings, so menu paths and the KVM name
	/// stay worded the same across messages.
	/// </summary>
	const string Sharing = "System Settings → General → Sharing";
	const string WebKvm = "Web KVM";

	/// <summary>
	/// When stage and route are omitted, the defaults Transport and SshTunnel give the SSH-path
	/// wording. Kind-based messages for Screen Sharing or direct failures need the caller to pass
	/// the real stage and route.
	/// </summary>
	public static ConnectionMessage? Describe(
		ConnectOutcome outcome,
		ConnectionContext context,
		ConnectStage stage = ConnectStage.Transport,
		ScreenSharingRoute route = ScreenSharingRoute.SshTunnel)
	{
		// Cancelled outcomes produce no message here. CancelledStatus supplies their status text
		// instead.
		if (outcome.Kind is ConnectOutcomeKind.Success or ConnectOutcomeKind.Cancelled)
			return null;

		// Text decides whether detail is useful. Even when it is, Sanitize can still yield null if
		// the detail is empty after redaction and trimming.
		var (code, title, advice, includeDetail) =
			Text(outcome, context, stage, route);
		return new(title, advice, includeDetail
			? Sanitize(outcome.Detail)
			: null, code);
	}

	/// <summary>
	/// Only the host is known, so any port in the wording is the default 5900 or 22, and stage and
	/// route take their defaults. If the failure is Success or Cancelled, Describe returns null and
	/// the ERR035 fallback is used, with empty advice and no detail.
	/// </summary>
	public static ConnectionMessage DescribeDowngrade(DowngradeRequest request) =>
		Describe(request.Failure, new ConnectionContext(request.Host)) ??
		new($"Could not establish a secure connection to {request.Host}.",
			string.Empty, Code: "ERR035");

	public static ConnectionMessage? DescribeDisconnect(
		SessionClosedEventArgs closed,
		string host)
	{
		// None maps to null through the nullable tuple cast, which gives the whole switch a
		// nullable type. Any unlisted reason becomes ERR054 with detail.
		var text = closed.Reason switch
		{
			DisconnectReason.None => ((string, string, string, bool)?)null,
			DisconnectReason.RemoteClosed =>
				("ERR042", "The Mac closed the Screen Sharing connection.",
					"Reconnect to continue.", false),
			DisconnectReason.ConnectionLost =>
				("ERR043", $"The connection to {host} was lost.",
					"Check your network connection and reconnect.", true),
			DisconnectReason.InvalidScreenData =>
				("ERR044", "The Mac sent invalid or unsupported screen data, so ValdaLio " +
					"closed the session.",
					"Reconnect. If it happens again, report the problem.", true),
			DisconnectReason.CaptureUnavailable =>
				("ERR045", "The Mac could no longer capture its display.",
					"Reconnect, or turn off the Enhanced Protocol (Settings → Enhanced " +
					"Protocol → Off) before reconnecting.", false),
			DisconnectReason.EncoderFailed =>
				("ERR046", "The Mac could no longer encode the video stream.",
					"Reconnect, or turn off the Enhanced Protocol (Settings → Enhanced " +
					"Protocol → Off) before reconnecting.", false),
			DisconnectReason.HardwareUnavailable =>
				("ERR047", "The Mac could no longer use its video encoder.",
					"Reconnect, or turn off the Enhanced Protocol (Settings → Enhanced " +
					"Protocol → Off) before reconnecting.", false),
			DisconnectReason.StreamConfigurationRejected =>
				("ERR048", "The streaming helper could not apply the stream settings.",
					"Reconnect with the default video settings (Settings → Enhanced Protocol " +
					"→ Quality and bandwidth…).", false),
			DisconnectReason.LoginRejected =>
				("ERR049", "Screen Sharing no longer accepted the login.",
					"Check the account's password and that it is allowed under Screen " +
					"Sharing, then reconnect.", false),
			DisconnectReason.InvalidVideoData =>
				("ERR050", "The video stream sent invalid data, so ValdaLio closed the " +
					"session.",
					"Reconnect, or turn off the Enhanced Protocol (Settings → Enhanced " +
					"Protocol → Off) before reconnecting.", true),
			DisconnectReason.VideoStreamEnded =>
				("ERR051", "The video stream ended unexpectedly.",
					"Reconnect to continue.", true),
			DisconnectReason.DecodingFailed =>
				("ERR052", "Video decoding failed repeatedly.",
					"Reconnect, or turn off the Enhanced Protocol (Settings → Enhanced " +
					"Protocol → Off) before reconnecting.", true),
			DisconnectReason.DisplayFailed =>
				("ERR053", "ValdaLio could not display the video stream.",
					"Reconnect, or turn off the Enhanced Protocol (Settings → Enhanced " +
					"Protocol → Off) before reconnecting.", true),
			_ => ("ERR054", "The session ended because of an unexpected error.",
				"Reconnect. If it happens again, report the problem.", true)
		};
		// The pattern fails only for the null produced by DisconnectReason.None. Every other arm
		// deconstructs into the four parts.
		if (text is not var (code, title, advice, includeDetail))
			return null;
		// Disconnect detail comes from the close event's Error rather than an outcome Detail, but
		// it is cleaned the same way.
		return new(title, advice, includeDetail
			? Sanitize(closed.Error)
			: null, code);
	}

	/// <summary>
	/// Only the HostKeyDeclined reason gets its own wording. Kind is not checked, so any other
	/// reason reads as a plain cancellation.
	/// </summary>
	public static string CancelledStatus(ConnectOutcome outcome) =>
		outcome.Reason == ConnectReason.HostKeyDeclined
			? "Not connected because this Mac was not trusted."
			: "Connection cancelled.";

	/// <summary>
	/// Counts text elements rather than UTF-16 chars, so a combining sequence or an emoji built
	/// from a surrogate pair counts as one character. For example, a 9-element password returns the
	/// ERR087 warning, and a 10-element one returns null.
	/// </summary>
	public static string? PasswordWarning(string password) =>
		new System.Globalization.StringInfo(password).LengthInTextElements <
			SecurePasswordLength
			? SupportErrors.Format("ERR087",
				$"Your password is insecure. Change it to one with at least " +
				$"{SecurePasswordLength} characters.")
			: null;

	/// <summary>
	/// Works in two passes. The switch on Reason returns as soon as a case matches, and only
	/// unmatched reasons fall through to the switch on Kind. For example, Kind Refused with an
	/// unlisted reason and route Direct for host "mac" with default ports yields ERR028 naming
	/// "mac:5900" and port 5900.
	/// </summary>
	static (string Code, string Title, string Advice, bool IncludeDetail) Text(ConnectOutcome outcome,
		ConnectionContext c, ConnectStage stage, ScreenSharingRoute route)
	{
		var host = c.Host;
		// The endpoint always pairs the host with the VNC port, because it names the Screen
		// Sharing service. SSH wording uses SshPort separately.
		var endpoint = $"{c.Host}:{c.VncPort}";
		// Only the Direct route selects the direct-to-port wording. SshTunnel and any other route
		// are treated as going through SSH.
		var direct = route == ScreenSharingRoute.Direct;
		switch (outcome.Reason)
		{
			case ConnectReason.HostNotFound:
				return ("ERR001", $"The address {host} could not be found.",
					"Check the host name, or try the Mac's IP address.", false);
			case ConnectReason.SshNegotiationFailed:
				return ("ERR002", "Could not establish a secure connection with this server.",
					"Please try again in a few minutes.", true);
			case ConnectReason.UserNameTooLong:
				return ("ERR003", "The username is too long for this connection.",
					"Screen Sharing accepts usernames of up to 63 bytes. Check the username " +
					"you entered.", false);
			case ConnectReason.PasswordTooLong:
				return ("ERR004", "The password is too long for this connection.",
					"Screen Sharing accepts passwords of up to 63 bytes. Check the password " +
					"you entered.", false);
			// Both host-key-change messages leave out detail and tell the user to verify identity
			// before continuing. ERR006 differs by stating that the login was not sent.
			case ConnectReason.HostKeyChanged:
				return ("ERR005", $"The SSH identity of {host} has changed.",
					"ValdaLio stopped the connection because this could be a different Mac " +
					"or an intercepted connection. Verify the new fingerprint with the " +
					"administrator before updating the saved identity.", false);
			case ConnectReason.HostKeyChangedWhileConnecting:
				return ("ERR006", "The Mac's SSH identity changed while connecting.",
					"ValdaLio stopped before sending your login. Verify the Mac's identity " +
					"and try again.", false);
			// Failing to read the saved identities is reported as its own reason, so it is not
			// mistaken for a changed or declined host key.
			case ConnectReason.KnownHostsUnreadable:
				return ("ERR109", "ValdaLio could not read its saved Mac identities, so it " +
					"cannot safely verify this connection.",
					"Check access to ValdaLio's saved identity file (known_hosts.json) or " +
					"restore a valid copy, then try again.", false);
			// Of the three FileVault messages, only ERR007 includes detail. The still-locked and
			// no-answer cases give fixed advice.
			case ConnectReason.UnlockRejected:
				return ("ERR007", "The Mac did not accept this account for unlocking " +
					"FileVault.",
					"Check the username and password, and that the account is allowed to " +
					"unlock this Mac.", true);
			case ConnectReason.StillLocked:
				return ("ERR008", "The Mac is still waiting for FileVault unlock.",
					"Check that this account can unlock FileVault, or unlock the Mac using " +
					"SSH or Web KVM and reconnect.", false);
			case ConnectReason.NoAnswerAfterUnlock:
				return ("ERR009", "The Mac has not responded after the unlock attempt.",
					"Wait for startup to finish, then reconnect. If it remains unavailable, " +
					"check its status using Web KVM.", false);
			case ConnectReason.SetupConnectionLost:
				return ("ERR010", "The secure connection was lost.",
					"Check the Mac's connection and try again.", true);
			case ConnectReason.TunnelFailed:
				return ("ERR011", "The secure connection succeeded, but ValdaLio could not " +
					"open Screen Sharing.",
					"Try again. If the problem continues, check Screen Sharing and SSH port " +
					"forwarding on the Mac.", true);
			case ConnectReason.NotMacOS:
				return ("ERR012", "This computer does not appear to run macOS.",
					"ValdaLio can only turn on Screen Sharing on a Mac. Check the address.",
					false);
			case ConnectReason.RemoteManagementOn:
				return ("ERR013", "Remote Management is on.",
					"To use Screen Sharing, turn off Remote Management and turn on Screen " +
					"Sharing in System Settings → General → Sharing on the Mac.", false);
			case ConnectReason.NotAdministrator:
				// With a user name "admin2" the advice reads "admin2 is not an administrator."
				// Without one it reads "This account is not an administrator."
				var account = c.UserName ?? "This account";
				return ("ERR014", "Turning on Screen Sharing requires an administrator " +
					"account.",
					$"{account} is not an administrator. Use an administrator account, " +
					$"or turn on Screen Sharing using {WebKvm}.", false);
			case ConnectReason.ScreenSharingDidNotStart:
				return ("ERR015", "Screen Sharing did not start.",
					$"Use {WebKvm} to turn it on in {Sharing}, then reconnect.", false);
			case ConnectReason.ScreenSharingUnavailable:
				return ("ERR016", "Screen Sharing is unavailable.",
					"The Screen Sharing service on the Mac might have crashed. Reboot the " +
					"Mac or use FenvaRel Web KVM to investigate the system.", false);
			// These two messages cover both the rejected enhanced path and the failed direct
			// attempt, so each names the endpoint and the VNC port for the firewall check.
			case ConnectReason.DestinationRejected:
				return ("ERR017", "The Enhanced Protocol is not available for this " +
					"destination.",
					$"Screen Sharing at {endpoint} could not be reached directly either. " +
					$"Make sure port {c.VncPort} is allowed in the FenvaRel firewall and that " +
					$"Screen Sharing is turned on in {Sharing}.", false);
			case ConnectReason.VerificationUnavailable:
				return ("ERR018", "ValdaLio could not verify whether the Enhanced Protocol " +
					"is available for this destination.",
					$"Screen Sharing at {endpoint} could not be reached directly either. " +
					$"Check your network connection and try again, or make sure port " +
					$"{c.VncPort} is allowed in the FenvaRel firewall.", true);
			case ConnectReason.ConnectionClosed:
				return ("ERR019", $"The connection to {host} closed before Screen Sharing " +
					"finished connecting.",
					"Try again. If it keeps happening, check Screen Sharing on the Mac or " +
					"restart the Mac.", true);
			// ERR020 matches a specific reason, while ERR036 has the same title but comes from the
			// NotSupported kind. The ERR020 entry omits detail and ERR036 includes it.
			case ConnectReason.NotScreenSharing:
				return ("ERR020", $"{endpoint} did not respond as a compatible Screen " +
					"Sharing server.",
					"Check the address and port.", false);
			case ConnectReason.UnsupportedVersion:
				return ("ERR021", "This Screen Sharing server uses a protocol version " +
					"ValdaLio does not support.",
					"Check the address and port.", true);
			case ConnectReason.RefusedBeforeLogin:
				return ("ERR022", "The Screen Sharing server refused this connection before " +
					"login.",
					"Check its access settings and try again.", true);
			case ConnectReason.NoAppleLogin:
				return ("ERR023", "This server does not offer the Mac account login ValdaLio " +
					"uses.",
					"Check that you are connecting to the Mac's Screen Sharing service.", true);
			// Both invalid-data cases include detail, because the sanitized first line may show
			// which field was rejected.
			case ConnectReason.InvalidServerData:
				return ("ERR024", "Screen Sharing sent invalid connection data, so ValdaLio " +
					"stopped the connection.",
					"Check the address and port. If they are correct, try again or report " +
					"the problem.", true);
			case ConnectReason.InvalidDesktopSize:
				return ("ERR025", "Screen Sharing reported an invalid desktop size, so " +
					"ValdaLio could not open the viewer.",
					"If the Mac uses a virtual display, try restarting the Mac.", true);
		}
		// Reached only when the reason matched no case above, so a specific reason always wins
		// over the outcome kind. Guard order matters here. For each kind, the ScreenSharing stage is
		// checked before the direct route, and both come before the SSH fallback. Reordering would
		// give viewer-stage failures the SSH or direct wording.
		return outcome.Kind switch
		{
			ConnectOutcomeKind.AuthFailed when stage == ConnectStage.ScreenSharing =>
				("ERR026", "Screen Sharing did not accept this login.",
					"Check the username and password, and that this account is allowed under " +
					"Screen Sharing.", true),
			ConnectOutcomeKind.AuthFailed =>
				("ERR027", "Login failed.",
					"Check the username and password, and that the account is allowed under " +
					"Remote Login.", false),
			ConnectOutcomeKind.Refused when direct =>
				("ERR028", $"Screen Sharing at {endpoint} refused the connection.",
					$"Make sure port {c.VncPort} is allowed in the FenvaRel firewall. On the " +
					$"Mac, turn on Screen Sharing in {Sharing}. If it is already on, check " +
					$"the address and port.", true),
			ConnectOutcomeKind.Refused =>
				("ERR029", $"The secure connection to {host} was refused.",
					$"Remote Login may be turned off, or the firewall may be blocking SSH. On " +
					$"the Mac, check {Sharing} → Remote Login, and make sure the FenvaRel " +
					$"firewall allows port {c.SshPort}.", true),
			ConnectOutcomeKind.Timeout when stage == ConnectStage.ScreenSharing =>
				("ERR030", $"Connected to {host}, but Screen Sharing did not finish responding " +
					"in time.",
					"Try again. If it keeps happening, check Screen Sharing on the Mac or " +
					"restart the Mac.", true),
			ConnectOutcomeKind.Timeout when direct =>
				("ERR031", $"Could not connect to Screen Sharing at {endpoint} in time.",
					$"Check that the Mac is reachable and that port {c.VncPort} is allowed in " +
					$"the FenvaRel firewall, then try again.", true),
			ConnectOutcomeKind.Timeout =>
				("ERR032", $"{host} did not respond to the secure connection in time.",
					"If the Mac is starting up, try again in a few minutes. Otherwise, check " +
					"the IP address.", true),
			ConnectOutcomeKind.Unreachable when stage == ConnectStage.ScreenSharing =>
				("ERR033", $"The connection to {host} was interrupted while Screen Sharing " +
					"was connecting.",
					"Try again. If it keeps happening, check Screen Sharing on the Mac or " +
					"restart the Mac.", true),
			ConnectOutcomeKind.Unreachable when direct =>
				("ERR034", $"Could not reach Screen Sharing at {endpoint}.",
					"Check the address, port, and network connection.", true),
			ConnectOutcomeKind.Unreachable =>
				("ERR035", $"Could not establish a secure connection to {host}.",
					"Check the address and your network connection, then try again.", true),
			ConnectOutcomeKind.NotSupported =>
				("ERR036", $"{endpoint} did not respond as a compatible Screen Sharing server.",
					"Check the address and port.", true),
			ConnectOutcomeKind.ServiceNotRunning =>
				("ERR037", "Screen Sharing is not responding.",
					$"Use FenvaRel Web KVM to turn on Screen Sharing in {Sharing} on the " +
					"Mac, then reconnect.", false),
			ConnectOutcomeKind.Locked =>
				("ERR038", "The Mac is waiting for FileVault unlock.",
					"Unlock it using SSH or Web KVM, or try again using an account allowed to " +
					"unlock FileVault.", false),
			ConnectOutcomeKind.SecurityFailure =>
				("ERR039", $"ValdaLio could not verify the identity of {host}, so it " +
					"stopped the connection.",
					"Verify the server's identity before trying again.", false),
			ConnectOutcomeKind.NotEligible =>
				("ERR040", "The Enhanced Protocol is not available for this destination.",
					$"Make sure port {c.VncPort} is allowed in the FenvaRel firewall and that " +
					$"Screen Sharing is turned on in {Sharing}.", false),
			_ => ("ERR041", $"Could not connect to {host}.",
				"Check the address and your network connection, then try again.", true)
		};
	}

	/// <summary>
	/// Passwords are redacted before any trimming or cutting, so the 300-character limit cannot
	/// leave part of a secret behind a boundary. Null, empty and whitespace-only input all return
	/// null, and the caller then shows no detail line.
	/// </summary>
	static string? Sanitize(string? detail)
	{
		detail = PasswordRedactor.Redact(detail)?.Trim();
		if (string.IsNullOrEmpty(detail))
			return null;

		// Only the first line is kept, and the second Trim removes a trailing carriage return left
		// by CRLF text. For example, "timeout\r\nstack…" becomes "timeout".
		var line = detail.Split('\n', 2)[0].Trim();
		// A 450-character line becomes its first 300 characters plus "…", giving 301 characters. A
		// line of exactly 300 characters is returned unchanged.
		return line.Length > 300 ? line[..300] + "…" : line;
	}
}
