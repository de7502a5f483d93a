using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace ValdaLio.Core;

/// <summary>
/// The OS-correct directory that holds ValdaLio’s own state. <c>Path.Combine</c> applies here
/// because platform conventions differ (<c>%LocalAppData%\OakHost\ValdaLio</c> on Windows,
/// <c>~/Library/Application Support/OakHost/ValdaLio</c> on macOS).
/// </summary>
public static class AppStorage
{
    /// <summary>
    /// The macOS path is built from the user profile because LocalApplicationData there does not
    /// map to Library/Application Support; Windows uses LocalApplicationData directly.
    /// </summary>
    public static string Directory { get; } = OperatingSystem.IsMacOS()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library",
            "Application Support", "OakHost", "ValdaLio")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "OakHost", "ValdaLio");
}
