using System;
using System.IO;
using System.Security;

namespace ValdaLio.Core;

/// <summary>Whether the user agreed to send error reports, kept beside the other small ValdaLio state.</summary>
public sealed class ErrorReportingConsentStore
{
    private string path;

    public ErrorReportingConsentStore(string path) => this.path = path;

    public static ErrorReportingConsentStore CreateDefault() =>
        new(Path.Combine(AppStorage.Directory, "error-reporting.txt"));

    /// <summary>Null while nothing was saved; an unreadable file reads as no consent.</summary>
    public bool? Load()
    {
        try
        {
            return File.ReadAllText(path).Trim() == "consented";
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            return false;
        }
    }

    public void Save(bool consented)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, consented ? "consented" : "declined");
    }
}
