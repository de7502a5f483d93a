using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace ValdaLio.Core;

/// <summary>
/// A host name or IP address, with an optional port.
/// </summary>
public sealed record HostAddress(string Host, int? Port)
{
    /// <summary>A hint for the UI — saying the syntax up front beats finding out from an error.</summary>
    public const string FormatHint =
        "Enter an IP address or host name, optionally followed by :port. Use [IPv6]:port for an IPv6 address with a port.";

    /// <summary>
    /// Parses <c>name</c>, <c>192.0.2.1:22</c>, <c>[2001:db8::1]:22</c> or a bare
    /// <c>2001:db8::1</c>. A port must be between 1 and 65535, and the host must be a
    /// valid host name or IP address.
    /// </summary>
    public static bool TryParse(string? text, out HostAddress? address)
    {
        address = null;
        // Surrounding whitespace is dropped, so " host:22 " parses as "host:22", and null or blank
        // input fails.
        text = text?.Trim();
        if (string.IsNullOrEmpty(text)) return false;

        string host;
        string? portText = null;
        if (text.StartsWith('['))
        {
            // Bracketed IPv6 — the only unambiguous way to attach a port to an address with colons.
            int close = text.IndexOf(']');
            if (close < 0) return false;
            // The brackets are stripped, so Host holds the bare address and ToString adds them
            // back.
            host = text.Substring(1, close - 1);
            var rest = text.Substring(close + 1);
            if (rest.Length > 0)
            {
                // Anything after the closing bracket other than ":port" is rejected, e.g.
                // "[::1]x".
                if (rest[0] != ':') return false;
                portText = rest.Substring(1);
            }
            if (!IPAddress.TryParse(host, out var v6) || v6.AddressFamily != AddressFamily.InterNetworkV6)
                return false;
        }
        else if (text.Count(c => c == ':') > 1)
        {
            // An unbracketed IPv6 address — and a port can therefore not be written this way.
            if (!IPAddress.TryParse(text, out var v6) || v6.AddressFamily != AddressFamily.InterNetworkV6)
                return false;
            // Port stays null here, since every colon belongs to the address.
            host = text;
        }
        else
        {
            int colon = text.IndexOf(':');
            host = colon < 0 ? text : text.Substring(0, colon);
            portText = colon < 0 ? null : text.Substring(colon + 1);
            // Only DNS names and IPv4 pass; IPv6 reaches this branch only with one colon, so it
            // never passes here.
            if (!IsHostName(host)) return false;
        }

        int? port = null;
        if (portText != null)
        {
            // NumberStyles.None refuses signs, spaces and separators, so "+22", " 22" and "2,2"
            // all fail; an empty port after a colon fails too.
            bool valid = int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed)
                         && parsed is >= 1 and <= 65535;
            if (!valid) return false;
            port = parsed;
        }

        address = new HostAddress(host, port);
        return true;
    }

    /// <summary>Back to the text the user sees in the address box. Writes IPv6 peers in brackets.</summary>
    public override string ToString()
    {
        // Any colon means an IPv6 host, since the parser lets colons into Host only for IPv6.
        var host = Host.Contains(':') ? $"[{Host}]" : Host;
        return Port is not null ? $"{host}:{Port}" : host;
    }

    private static bool IsHostName(string host) =>
        Uri.CheckHostName(host) is UriHostNameType.Dns or UriHostNameType.IPv4;
}
