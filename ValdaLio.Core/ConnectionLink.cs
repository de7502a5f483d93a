using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ValdaLio.Core;

/// <summary>
/// A shareable, host-only ValdaLio link. It never contains credentials or transport policy.
/// </summary>
public sealed record ConnectionLink(HostAddress Address, string? UserName)
{
    public const string Scheme = "valdalio";

    /// <summary>Parse the documented endpoint-preserving form: valdalio://[user[:password]@]host-or-address</summary>
    public static bool TryParse(string? text, out ConnectionLink? link)
    {
        link = null;
        if (text is null || !text.StartsWith(Scheme + "://", StringComparison.OrdinalIgnoreCase)) return false;

        string remainder = text[(Scheme.Length + 3)..];
        if (remainder.EndsWith('/')) remainder = remainder[..^1];
        if (remainder.Count(c => c == '@') > 1) return false;

        string? userName = null;
        int at = remainder.IndexOf('@');
        if (at >= 0)
        {
            string credential = remainder[..at];
            int colon = credential.IndexOf(':');
            if (!TryDecodeUserName(colon < 0 ? credential : credential[..colon], out userName))
                return false;
            remainder = remainder[(at + 1)..];
        }

        if (remainder.Length == 0 || remainder.Any(c => !IsHostChar(c))) return false;
        // An unbracketed host with several colons, such as a bare IPv6 literal, is rejected;
        // bracketed forms go on to HostAddress.
        if (!remainder.StartsWith('[') && remainder.Count(c => c == ':') > 1) return false;

        if (!HostAddress.TryParse(remainder, out HostAddress? address)) return false;
        link = new ConnectionLink(address!, string.IsNullOrEmpty(userName) ? null : userName);
        return true;
    }

    private static bool TryDecodeUserName(string text, out string userName)
    {
        userName = "";
        var bytes = new List<byte>(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '%')
            {
                // Each % must be followed by two hex digits, so "a%C3%A9" decodes to "aé" while
                // "a%4" fails because i + 2 reaches the length.
                if (i + 2 >= text.Length || !Uri.IsHexDigit(text[i + 1]) || !Uri.IsHexDigit(text[i + 2]))
                    return false;
                bytes.Add(Convert.ToByte(text.Substring(i + 1, 2), 16));
                i += 2;
            }
            else if (IsUnreserved(c) || "!$&'()*+,;=".Contains(c))
            {
                bytes.Add((byte)c);
            }
            else
            {
                return false;
            }
        }

        try
        {
            // The throwing decoder makes invalid UTF-8 byte sequences fail the parse instead of
            // turning into replacement characters.
            userName = new UTF8Encoding(false, true).GetString(bytes.ToArray());
        }
        catch (DecoderFallbackException)
        {
            return false;
        }

        // Decoded control characters, such as those from %0A, make the user name invalid.
        return !userName.Any(char.IsControl);
    }

    private static bool IsUnreserved(char c) =>
        char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or '~';

    private static bool IsHostChar(char c) =>
        IsUnreserved(c) || c is ':' or '[' or ']';
}
