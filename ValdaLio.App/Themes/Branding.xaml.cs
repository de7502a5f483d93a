using System.Windows;
using System.Windows.Controls;

namespace ValdaLio.App.Themes;

/// <summary>
/// Code-behind for the <c>Branding.xaml</c> resource dictionary.
/// Theme menu events raised by its styles are forwarded to <see cref="Appearance"/>.
/// </summary>
public partial class Branding : ResourceDictionary
{
    public Branding()
    {
        // This loads the styles from Branding.xaml into the dictionary.
        InitializeComponent();
    }

    /// <summary>
    /// These handlers are named in the EventSetters of Branding.xaml, so renaming either one breaks
    /// the XAML build.
    /// </summary>
    private void ThemeChoice_Click(object sender, RoutedEventArgs e) => Appearance.SelectTheme(sender, e);
    private void ThemeMenu_Opened(object sender, RoutedEventArgs e) => Appearance.UpdateThemeMenu(sender, e);
}
