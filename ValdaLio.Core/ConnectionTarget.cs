using System.Net;

namespace ValdaLio.Core;

/// <summary>Where we are connecting: the host, and the TCP ports of the encrypted tunnel. No credentials.</summary>
public sealed record ConnectionTarget(
    string Host,
    int VncPort = 5900,
    int SshPort = 22,
    IPAddress? Address = null)
{
    /// <summary>
    /// A resolved address wins over the host name, so the connection goes where verification
    /// pointed while Host stays the user's name.
    /// </summary>
    public string Endpoint => Address?.ToString() ?? Host;
}
