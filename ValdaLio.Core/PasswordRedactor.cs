using System;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace ValdaLio.Core;

/// <summary>
/// Scrubs secrets the app itself handed out out of anything that quotes a failure.
/// A peer parroting what it was sent back is the classic way one ends up there.
///
/// Registered secrets are not kept in plain text. Each is stored as its length and SHA-256,
/// and the set is only ever refreshed wholesale by swapping a fresh array in, so a concurrent
/// <see cref="Redact"/> reads either the old set or the new one, never a half-written entry.
/// </summary>
public static class PasswordRedactor
{
    private static readonly object Gate = new();
    private static Fingerprint[] _passwords = Array.Empty<Fingerprint>();

    /// <summary>Adds a secret to the set that <see cref="Redact"/> protects.</summary>
    public static string Register(string? password)
    {
        // Null and empty are returned unchanged and never registered.
        if (string.IsNullOrEmpty(password)) return password!;

        // The JSON- and URL-escaped forms too, since a secret may be echoed back encoded.
        var forms = new[]
        {
            password,
            JsonEncodedText.Encode(password).ToString(),
            Uri.EscapeDataString(password),
            WebUtility.UrlEncode(password),
        };

        lock (Gate)
        {
            var updated = _passwords.ToList();
            foreach (var form in forms.Distinct(StringComparer.Ordinal))
            {
                // Hashed as UTF-16 bytes, the same form Redact hashes message slices in.
                var hash = SHA256.HashData(MemoryMarshal.AsBytes(form.AsSpan()));
                // A form already present is skipped, so registering the same secret twice adds
                // nothing.
                if (!updated.Any(p => p.Length == form.Length
                                      && p.Hash.AsSpan().SequenceEqual(hash)))
                {
                    updated.Add(new Fingerprint(form.Length, hash));
                }
            }
            // A new array replaces the old one under the lock, so concurrent Registers cannot lose
            // each other's entries.
            Volatile.Write(ref _passwords, updated.ToArray());
        }

        return password;
    }

    /// <summary>The text with every registered secret replaced by "[redacted]".</summary>
    public static string? Redact(string? message)
    {
        if (string.IsNullOrEmpty(message)) return message;

        // Read once, so the whole scan uses one consistent set even if Register runs meanwhile.
        var passwords = Volatile.Read(ref _passwords);
        bool[]? covered = null;
        Span<byte> candidate = stackalloc byte[32];

        foreach (var p in passwords)
        {
            // Every window of a secret's length is hashed, so the cost grows with the message
            // length times the number of registered forms.
            for (var start = 0; start <= message.Length - p.Length; start++)
            {
                SHA256.HashData(MemoryMarshal.AsBytes(message.AsSpan(start, p.Length)), candidate);
                if (!CryptographicOperations.FixedTimeEquals(candidate, p.Hash)) continue;
                // Allocated only on the first match, so a clean message costs no extra array.
                covered ??= new bool[message.Length];
                // Overlapping or adjacent matches merge into one covered run.
                covered.AsSpan(start, p.Length).Fill(true);
            }
        }

        // Nothing matched, so the original string comes back as is.
        if (covered is null) return message;

        // Each run of covered characters becomes a single marker.
        var redacted = new StringBuilder(message.Length);
        for (var i = 0; i < message.Length; i++)
        {
            if (!covered[i])
                redacted.Append(message[i]);
            else if (i == 0 || !covered[i - 1])
                redacted.Append("[redacted]");
        }

        return redacted.ToString();
    }

    /// <summary>
    /// What stands for a registered secret: its length and SHA-256, not the secret itself —
    /// a list of these sits in memory for the whole life of the process.
    /// </summary>
    private sealed record Fingerprint(int Length, byte[] Hash);
}
