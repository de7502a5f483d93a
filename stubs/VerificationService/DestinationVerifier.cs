// Stand-in for the OakHost verification service, which can't be had: it approves a destination
// whose name resolves, at its first address, and gives no verdict for one that doesn't.
using System.Net;
using System.Net.Sockets;
using ValdaLio.Core;

namespace ValdaLio.Stubs;

/// <summary>
/// Approves a host that resolves, with its first address. A host that doesn't resolve is not
/// approved and not rejected either: the service could not answer, so the orchestrator reports
/// VerificationUnavailable with the resolver's message as the reason.
/// </summary>
public sealed class DestinationVerifier : IDestinationVerifier
{
    public async Task<DestinationVerdict> VerifyAsync(string host, CancellationToken cancellationToken)
    {
        try
        {
            IPAddress[] addresses = await Dns.GetHostAddressesAsync(host, cancellationToken);
            return addresses.Length > 0
                ? new DestinationVerdict(true, false, Address: addresses[0])
                : new DestinationVerdict(false, false, $"No address was found for {host}.");
        }
        catch (SocketException exception)
        {
            return new DestinationVerdict(false, false, exception.Message);
        }
    }
}
