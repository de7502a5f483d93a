/*
 * Describes how a connection attempt ended as a kind, an optional detail and a reason. Every
 * factory passes the detail through PasswordRedactor.Redact before storing it. ToString renders
 * forms such as "NotEligible (DestinationRejected): text".
 */
namespace ValdaLio.Core;

/// <summary>The result of an attempted connection. Success carries no ValdaLio-owned session.</summary>
public sealed record ConnectOutcome(ConnectOutcomeKind Kind, string? Detail = null,
    ConnectReason Reason = ConnectReason.Unspecified)
{
    public bool IsSuccess => Kind == ConnectOutcomeKind.Success;

    public static ConnectOutcome Success(string? detail = null) =>
        new(ConnectOutcomeKind.Success, PasswordRedactor.Redact(detail), ConnectReason.Unspecified);

    public static ConnectOutcome Fail(ConnectOutcomeKind kind, string? detail = null) =>
        new(kind, PasswordRedactor.Redact(detail));

    public static ConnectOutcome Fail(ConnectOutcomeKind kind, ConnectReason reason, string? detail = null) =>
        new(kind, PasswordRedactor.Redact(detail), reason);

    /// <summary>
    /// The reason part is left out when it is Unspecified, and the colon part is left out when
    /// Detail is null.
    /// </summary>
    public override string ToString() =>
        (Reason == ConnectReason.Unspecified ? Kind.ToString() : $"{Kind} ({Reason})") +
        (Detail == null ? "" : ": " + Detail);
}
