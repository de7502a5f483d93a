/*
 * Persists one version string in a text file so a caller can skip repeating an attempt. Record
 * overwrites the file, and ShouldTry compares the version against it.
 */
using System;
using System.IO;

namespace ValdaLio.Core;

public sealed class UpdateAttemptStore(string path)
{
    public static UpdateAttemptStore CreateDefault() =>
        new(Path.Combine(AppStorage.Directory, "update-attempt.txt"));

    public bool ShouldTry(string version)
    {
        // A missing or unreadable file counts as never tried, so this returns true.
        try { return File.ReadAllText(path).Trim() != version; }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or
            System.Security.SecurityException) { return true; }
    }

    public void Record(string version)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, version);
    }
}
