using ValdaLio.Core;

namespace ValdaLio.Protocols.Rfb;

/// <summary>
/// Represents an error in the RFB protocol carrying a structured <see cref="ConnectReason"/>.
/// </summary>
public sealed class RfbProtocolException(string message, ConnectReason reason) : Exception(message)
{
    /// <summary>
    /// Failure reason for a connection, so callers can react to the cause without parsing the
    /// message text.
    /// </summary>
    public ConnectReason Reason { get; } = reason;
}
