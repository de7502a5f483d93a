using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValdaLio.Core;

/// <summary>
/// The strongest security level each host has been seen at.
/// <para>
/// A connection that negotiates less than a host's pin is a downgrade. Lowering is
/// always a deliberate act — removing a pin — never something a connection does to itself.
/// </para>
/// </summary>
public sealed class PinStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private string _path;

    public PinStore(string path) => _path = path;

    /// <summary>The user's pins.</summary>
    public static PinStore CreateDefault() =>
        new PinStore(Path.Combine(AppStorage.Directory, "pins.json"));

    /// <summary>The strongest level this host has been seen at; null if it never has.</summary>
    public SecurityLevel? Get(string host)
    {
        var pins = Load();
        return pins.TryGetValue(Key(host), out var level) ? level : null;
    }

    /// <summary>Records a level — but only ever upward.</summary>
    public void Raise(string host, SecurityLevel level)
    {
        var pins = Load();
        // An equal or higher stored level is kept, so Raise never lowers a pin; this comparison
        // relies on the enum's numeric order running from weakest to strongest.
        if (pins.TryGetValue(Key(host), out var current) && current >= level) return;
        // Keys are lower-cased, so "Host" and "host" share one pin.
        pins[Key(host)] = level;
        Save(pins);
    }

    /// <summary>Forgets a host, so the next connection sets its requirement afresh.</summary>
    public void Remove(string host)
    {
        var pins = Load();
        // Nothing is written when the host had no pin.
        if (pins.Remove(Key(host))) Save(pins);
    }

    private void Save(Dictionary<string, SecurityLevel> pins)
    {
        // Full path first, so a bare file name still yields its directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);

        // Written beside the file and swapped in, so a crash mid-write leaves the
        // previous pins intact rather than a truncated file that reads back empty.
        var temporary = _path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(pins, JsonOptions));
        File.Move(temporary, _path, overwrite: true);
    }

    private Dictionary<string, SecurityLevel> Load()
    {
        try
        {
            using var stream = File.OpenRead(_path);
            // A file holding JSON null reads as no pins.
            return JsonSerializer.Deserialize<Dictionary<string, SecurityLevel>>(stream, JsonOptions)
                   ?? new Dictionary<string, SecurityLevel>();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Unreadable pins cost a little security — they do not bring the app down.
            return new Dictionary<string, SecurityLevel>();
        }
    }

    /// <summary>
    /// ToLowerInvariant keeps the key the same under any user culture.
    /// </summary>
    private static string Key(string host) => host.ToLowerInvariant();
}
