using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValdaLio.Core;

/// <summary>
/// Viewer behaviour the user sets before connecting, remembered per host.
/// </summary>
/// <param name="WinIsCommand">Map Command to Windows for reachable Windows shortcuts.</param>
/// <param name="ScrollClicksPerNotch">Wheel amount for one local mouse-wheel click; 120 is one Windows notch.</param>
/// <param name="ScaleToFit">Start by fitting the whole host display.</param>
/// <param name="VideoEnabled">Use the video stream path.</param>
/// <param name="Video">Long-lived stream options remembered for this host.</param>
public sealed record ViewerSettings(
    bool WinIsCommand = false,
    int ScrollClicksPerNotch = 16,
    bool ScaleToFit = true,
    bool VideoEnabled = true,
    VideoStreamOptions? Video = null)
{
    /// <summary>The effective host-video options, including a default for entries saved before quality existed.</summary>
    [JsonIgnore]
    public VideoStreamOptions StreamOptions => (Video ?? new VideoStreamOptions(VideoQuality.Standard, 60, true, null, 48d)).Normalize();
}

/// <summary>
/// Remembers <see cref="ViewerSettings"/> per host in one file in the app's data directory, written through a
/// temporary file. Keyed by address, ignoring case, so a host's preferences follow it; a host not yet seen
/// reads back the defaults.
/// </summary>
public sealed class ViewerSettingsStore
{
    /// <summary>
    /// Indented output keeps the settings file readable when a user opens it by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string path;

    public ViewerSettingsStore(string path) => this.path = path;

    public static ViewerSettingsStore CreateDefault() =>
        new(Path.Combine(AppStorage.Directory, "viewer-settings.json"));

    /// <summary>This host's <em>saved</em> settings — or the defaults for one that has never been saved.</summary>
    public ViewerSettings Get(string address) => Load().TryGetValue(Key(address), out var settings) ? settings : new();

    /// <summary>
    /// Every save rewrites the whole file from a fresh load, so saves from two stores on the same
    /// path can overwrite each other.
    /// </summary>
    public void Set(string address, ViewerSettings settings)
    {
        var all = Load();
        all[Key(address)] = settings;

        // GetFullPath resolves a bare file name to a directory, so GetDirectoryName does not
        // return empty for it.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(this.path))!);

        // Writing to a sibling file and then moving it over the target leaves either the old file
        // or the new one at the path, never a half-written one.
        var temporary = this.path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(all, JsonOptions));
        File.Move(temporary, this.path, overwrite: true);
    }

    /// <summary>
    /// A missing, locked or corrupt file reads as empty, and the next Set then replaces it with
    /// only the entry being saved.
    /// </summary>
    private Dictionary<string, ViewerSettings> Load()
    {
        try
        {
            using var stream = File.OpenRead(this.path);
            return JsonSerializer.Deserialize<Dictionary<string, ViewerSettings>>(stream, JsonOptions) ?? new();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            // No settings yet, or unreadable — use the defaults; losing these is an inconvenience, not a failure.
            return new();
        }
    }

    /// <summary>
    /// Invariant lowering makes "Host.local" and "host.local" share one entry no matter what the
    /// current culture is.
    /// </summary>
    private static string Key(string address) => address.ToLowerInvariant();
}
