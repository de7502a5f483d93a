using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValdaLio.Core;

/// <summary>
/// A connection worth getting back to: the address, the user and the security level —
/// never a password.
/// </summary>
public sealed record RecentConnection(
    string Address,
    string UserName,
    DateTimeOffset LastConnected,
    SecurityLevel Security,
    ScreenSharingRoute? ScreenSharing = null,
    string? Name = null)
{
    /// <summary>What the entry shows — the name given to it, falling back to the address.</summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Name) ? Address : Name!;

    /// <summary>A copy re-pointed at <paramref name="address"/> — security, screen sharing and last-connected kept.</summary>
    public RecentConnection Edit(string address, string userName, string? name)
    {
        // A name made only of spaces trims to empty and is dropped.
        name = name?.Trim();
        // A name that merely restates the address was never a name.
        var given = string.IsNullOrEmpty(name)
                    || string.Equals(name, Address, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, address, StringComparison.OrdinalIgnoreCase)
            ? null
            : name;
        // Only these three change; LastConnected, Security and ScreenSharing carry over from this
        // entry.
        return this with { Address = address, UserName = userName, Name = given };
    }
}
