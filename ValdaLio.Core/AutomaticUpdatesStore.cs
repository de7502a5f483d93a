/*
 * Reads and writes a one-word text file that records whether automatic updates are on.
 * CreateDefault places the file under AppStorage.Directory. Load treats a missing file as enabled.
 * Save replaces the file through a temporary sibling.
 */
using System;
using System.IO;
using System.Security;

namespace ValdaLio.Core;

/// <summary>The installation's updater preference, kept beside the other small ValdaLio state.</summary>
public sealed class AutomaticUpdatesStore
{
    private string path;

    public AutomaticUpdatesStore(string path) => this.path = path;

    public static AutomaticUpdatesStore CreateDefault() =>
        new(Path.Combine(AppStorage.Directory, "automatic-updates.txt"));

    /// <summary>True when no preference has been saved; false when it cannot be read.</summary>
    public bool Load()
    {
        try
        {
            // Only the exact trimmed text "enabled" counts as on, so "disabled", an empty file or
            // any other content reads as off.
            return File.ReadAllText(path).Trim() == "enabled";
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            return false;
        }
    }

    public void Save(bool enabled)
    {
        string directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, enabled ? "enabled" : "disabled");
            // Writing the temp file and then moving it over the target means a reader sees the old
            // or the new content, not a partly written file.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // If the write or the move throws, the leftover temp file is removed before the
            // exception propagates.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
