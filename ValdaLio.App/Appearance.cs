using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace ValdaLio.App;

/// <summary>
/// Applies the chosen <see cref="AppTheme"/> to the running application by swapping the system brushes the
/// standard control styles use, and keeps the choice for this run. Theme menu items carry their AppTheme as Tag.
/// </summary>
public static class Appearance
{
    /// <summary>The brushes a dark theme replaces; the light theme uses the system's own.</summary>
    private static readonly (ResourceKey Key, Color Dark)[] Brushes =
    [
        (SystemColors.WindowBrushKey, Color.FromRgb(0x20, 0x20, 0x20)),
        (SystemColors.WindowTextBrushKey, Color.FromRgb(0xF0, 0xF0, 0xF0)),
        (SystemColors.ControlBrushKey, Color.FromRgb(0x2D, 0x2D, 0x2D)),
        (SystemColors.ControlTextBrushKey, Color.FromRgb(0xF0, 0xF0, 0xF0)),
        (SystemColors.GrayTextBrushKey, Color.FromRgb(0x9A, 0x9A, 0x9A)),
    ];

    public static AppTheme Current { get; private set; }

    /// <summary>Applies <paramref name="theme"/>; System follows the Windows app theme.</summary>
    public static void Apply(AppTheme theme)
    {
        Current = theme;
        bool dark = theme == AppTheme.Dark || (theme == AppTheme.System && !WindowsUsesLightTheme());
        var resources = Application.Current.Resources;
        foreach (var (key, color) in Brushes)
        {
            if (dark)
            {
                resources[key] = new SolidColorBrush(color);
            }
            else
            {
                resources.Remove(key);
            }
        }
    }

    /// <summary>Click of a theme menu item.</summary>
    public static void SelectTheme(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem item && Enum.TryParse(item.Tag?.ToString(), out AppTheme theme))
        {
            Apply(theme);
        }
    }

    /// <summary>Opening of the Theme menu: ticks the item of the current theme.</summary>
    public static void UpdateThemeMenu(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menu) return;
        foreach (var item in menu.Items.OfType<MenuItem>())
        {
            item.IsChecked = Enum.TryParse(item.Tag?.ToString(), out AppTheme theme) && theme == Current;
        }
    }

    /// <summary>A missing setting reads as light, Windows' default.</summary>
    private static bool WindowsUsesLightTheme()
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
        return key?.GetValue("AppsUseLightTheme") is not int value || value != 0;
    }
}
