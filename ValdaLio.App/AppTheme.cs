using System.Windows;
using System.Windows.Controls;

namespace ValdaLio.App;

/// <summary>
/// User-selectable color scheme.
/// </summary>
public enum AppTheme
{
    /// <summary>
    /// System is first, so a default AppTheme value is System.
    /// </summary>
    System,
    Light,
    Dark
}
