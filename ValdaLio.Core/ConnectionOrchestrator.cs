/*
 * Drives one connection attempt through up to three providers. The OakHost provider goes first. If
 * the verifier approves the host, the ssh provider is tried against the verified address;
 * otherwise the direct provider is used after a downgrade prompt. Prompts and the optional Mac
 * setup step are used only on the locked and downgrade paths, and each successful session records
 * its security level for the host in the PinStore. Failures of other kinds are returned unchanged
 * rather than falling through to the next route.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ValdaLio.Core;

/// <summary>What the user is asked before a downgrade to an unencrypted connection.</summary>
public sealed record DowngradeRequest(string Host, SecurityLevel? Pinned, ConnectOutcome Failure);

/// <summary>
/// The connection state machine: OakHost first, then a tunnel to an approved destination, and a
/// plaintext direct connection only as a user choice.
/// </summary>
public sealed class ConnectionOrchestrator
{
    private readonly ISessionProvider oakHost;
    private readonly IDestinationVerifier verifier;
    private readonly ISessionProvider ssh;
    private readonly ISessionProvider direct;
    private readonly PinStore pins;
    private readonly IConnectionPrompts prompts;
    /// <summary>
    /// When this is null, a Locked result from the tunnel is returned as is instead of offering an
    /// unlock.
    /// </summary>
    private readonly IMacSetup? macSetup;
    private readonly IConnectionDiagnostics? diagnostics;

    public ConnectionOrchestrator(ISessionProvider oakHost, IDestinationVerifier verifier,
        ISessionProvider ssh, ISessionProvider direct, PinStore pins, IConnectionPrompts prompts,
        IMacSetup? setup = null, IConnectionDiagnostics? diagnostics = null)
    {
        this.oakHost = oakHost;
        this.verifier = verifier;
        this.ssh = ssh;
        this.direct = direct;
        this.pins = pins;
        this.prompts = prompts;
        this.macSetup = setup;
        this.diagnostics = diagnostics;
    }

    public async Task<SessionResult> ConnectAsync(
        ConnectionTarget target,
        Credentials credentials,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        SessionResult result = await oakHost.TryConnectAsync(target, credentials, cancellationToken);
        if (result.Session != null)
            return Succeeded(target, result);
        // Only these four kinds let the attempt move on; any other kind ends here with the OakHost
        // result.
        if (result.Outcome.Kind is not (ConnectOutcomeKind.NotSupported or ConnectOutcomeKind.Unreachable
            or ConnectOutcomeKind.Refused or ConnectOutcomeKind.Timeout))
            return result;

        // The verifier runs only in this branch: it is the first step that uses the verification
        // service, and only to answer whether the destination is approved.
        progress?.Report("Checking the OakHost Enhanced Protocol…");
        diagnostics?.Record(ConnectionMilestone.DestinationVerification);
        DestinationVerdict verdict = await verifier.VerifyAsync(target.Host, cancellationToken);
        diagnostics?.Record(ConnectionMilestone.DestinationVerification,
            verdict.IsApproved ? ConnectOutcome.Success() : NotEligible(verdict));
        // A rejected or unverifiable destination skips the tunnel and goes straight to the
        // downgrade path, carrying a NotEligible failure that the prompt can show.
        if (!verdict.IsApproved)
            return await ConnectDirectAsync(target, credentials, NotEligible(verdict), progress, cancellationToken);

        // The requested target is kept because the direct fallback uses the host as asked, while
        // the tunnel uses the verifier's address.
        var requested = target;
        target = target with { Address = verdict.Address };

        progress?.Report("Establishing secure connection…");
        result = await this.ssh.TryConnectAsync(target, credentials, cancellationToken);
        if (result.Outcome.Kind == ConnectOutcomeKind.Locked)
        {
            if (macSetup == null)
                return result;
            // The unlock is attempted once and the tunnel is then retried once; a second Locked
            // result falls through to the check below.
            if (!await prompts.ConfirmUnlockAsync(target.Host, cancellationToken))
                return new SessionResult(ConnectOutcome.Fail(ConnectOutcomeKind.Cancelled, "Not unlocked"),
                    null);

            progress?.Report("Unlocking the Mac…");
            ConnectOutcome outcome = await macSetup.UnlockAsync(target, credentials, progress, cancellationToken);
            if (!outcome.IsSuccess)
                return new SessionResult(outcome, null);

            progress?.Report("Establishing secure connection…");
            result = await this.ssh.TryConnectAsync(target, credentials, cancellationToken);
        }

        if (result.Session != null)
            return Succeeded(target, result);
        // Fallback happens only for transport-stage failures of these kinds, including Locked
        // after the retry; other stages and kinds return the tunnel result.
        if (result.Stage != ConnectStage.Transport ||
            result.Outcome.Kind is not (ConnectOutcomeKind.Unreachable
            or ConnectOutcomeKind.Refused or ConnectOutcomeKind.Timeout or ConnectOutcomeKind.Locked))
            return result;

        // An approved host whose tunnel failed at the transport stage falls back to a direct
        // connection to the originally requested target.
        return await ConnectDirectAsync(requested, credentials, result.Outcome, progress,
            cancellationToken);
    }

    private async Task<SessionResult> ConnectDirectAsync(
        ConnectionTarget target,
        Credentials credentials,
        ConnectOutcome failure,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        var pinned = pins.Get(target.Host);
        // A host with no pin also gets the prompt, since null differs from Plaintext; only hosts
        // already pinned at Plaintext skip it.
        if (pinned != SecurityLevel.Plaintext && !await prompts.ConfirmDowngradeAsync(
            new DowngradeRequest(target.Host, pinned, failure), cancellationToken))
            return new SessionResult(
                ConnectOutcome.Fail(ConnectOutcomeKind.Cancelled, "Not connected without encryption"),
                null);

        progress?.Report("Connecting without encryption…");
        // The route is stamped Direct whether or not the attempt succeeded.
        var result = (await direct.TryConnectAsync(target, credentials, cancellationToken)) with
        {
            Route = ScreenSharingRoute.Direct,
        };
        return result.Session == null ? result : Succeeded(target, result);
    }

    /// <summary>The connection-outcome result for an explicit upstream or policy answer.</summary>
    public static ConnectOutcome NotEligible(DestinationVerdict verdict) =>
        ConnectOutcome.Fail(ConnectOutcomeKind.NotEligible,
            verdict.IsRejected ? ConnectReason.DestinationRejected : ConnectReason.VerificationUnavailable,
            verdict.Reason);

    private SessionResult Succeeded(ConnectionTarget target, SessionResult result)
    {
        // An IO or access error while storing the pin is swallowed, so the established session is
        // still returned.
        try { pins.Raise(target.Host, result.Session!.Security); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }

        return result;
    }
}
