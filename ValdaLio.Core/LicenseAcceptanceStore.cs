/*
 * Stores a SHA-256 hex fingerprint of the agreement text and compares it on later runs. Any change
 * to the text makes HasAccepted false until Accept runs again.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace ValdaLio.Core;

public sealed class LicenseAcceptanceStore
{
    private string _path;

    public LicenseAcceptanceStore(string path)
    {
        _path = path;
    }

    public static LicenseAcceptanceStore CreateDefault() =>
        new LicenseAcceptanceStore(Path.Combine(AppStorage.Directory, "license-acceptance.sha256"));

    public bool HasAccepted(string agreement)
    {
        try
        {
            var content = File.ReadAllText(_path);
            var expected = Fingerprint(agreement);
            return string.Equals(content.Trim(), expected, StringComparison.Ordinal);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            // A missing or unreadable file counts as not accepted.
            return false;
        }
    }

    public void Accept(string agreement)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, Fingerprint(agreement));
    }

    /// <summary>
    /// Line endings become "\n" first, so CRLF and LF copies of one agreement hash alike.
    /// </summary>
    private static string Fingerprint(string agreement) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(agreement.ReplaceLineEndings("\n"))));
}
