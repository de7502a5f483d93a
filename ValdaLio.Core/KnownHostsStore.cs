using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ValdaLio.Core;

public sealed record KnownHost(string Host, int Port, string Algorithm, string Fingerprint, DateTimeOffset Added);

/// <summary>
/// Trust on first use for SSH host keys. A host whose key changes is reported as changed
/// and never saved over.
/// </summary>
public sealed class KnownHostsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private string _path;

    public KnownHostsStore(string path) => _path = path;

    /// <summary>The user's known-hosts file.</summary>
    public static KnownHostsStore CreateDefault() =>
        new KnownHostsStore(Path.Combine(AppStorage.Directory, "known_hosts.json"));

    /// <summary>How a host's key compares to the one on record, if any.</summary>
    public HostKeyStatus Check(string host, int port, string algorithm, string fingerprint)
    {
        // Only the first matching entry counts; Trust never writes a second one for the same host
        // and port.
        var known = Load().FirstOrDefault(k => IsHost(k, host, port));
        if (known is null) return HostKeyStatus.Unknown;

        // The algorithm and fingerprint are compared ordinally, so a fingerprint differing only in
        // letter case counts as Changed.
        return known.Algorithm == algorithm && known.Fingerprint == fingerprint
            ? HostKeyStatus.Trusted
            : HostKeyStatus.Changed;
    }

    /// <summary>
    /// Remembers a first sighting. Only ever for a host that is <see cref="HostKeyStatus.Unknown"/> —
    /// replacing a changed key has to be a decision made somewhere a person can see it.
    /// </summary>
    public void Trust(string host, int port, string algorithm, string fingerprint)
    {
        var all = Load().ToList();
        // Trust refuses a known host whether its key matches or not; replacing a key means
        // removing the old entry first.
        if (all.Any(k => IsHost(k, host, port)))
            throw new InvalidOperationException($"{host}:{port} already has a known key; it must be removed explicitly.");

        all.Add(new KnownHost(host, port, algorithm, fingerprint, DateTimeOffset.Now));

        // Full path first, so a bare file name still yields its directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        // Written to a side file and then moved over, so a crash mid-write leaves the earlier list
        // whole.
        var temporary = _path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(all, JsonOptions));
        File.Move(temporary, _path, overwrite: true);
    }

    public IReadOnlyList<KnownHost> Load()
    {
        // A missing file means no host is known yet, so every host checks as Unknown.
        if (!File.Exists(_path)) return Array.Empty<KnownHost>();
        try
        {
            using var stream = File.OpenRead(_path);
            return JsonSerializer.Deserialize<List<KnownHost>>(stream, JsonOptions)
                   ?? new List<KnownHost>();
        }
        catch (JsonException ex)
        {
            // A damaged file is an error, not an empty list; treating it as empty would let any
            // changed key be trusted afresh.
            throw new InvalidDataException($"{_path} is damaged. Fix or delete it to connect over SSH again.", ex);
        }
    }

    /// <summary>
    /// Host names match without regard to case; the port must match exactly, so one host on two
    /// ports keeps two keys.
    /// </summary>
    private static bool IsHost(KnownHost known, string host, int port) =>
        known.Port == port && string.Equals(known.Host, host, StringComparison.OrdinalIgnoreCase);
}
