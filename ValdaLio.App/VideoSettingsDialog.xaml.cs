/*
 * Loads a VideoStreamOptions into the controls, keeps which controls are enabled in step with the
 * bandwidth-limit checkbox and bitrate mode, and on Apply parses and range-checks the typed rates
 * before building a normalized replacement. Options keeps the passed-in value until Apply
 * succeeds. Invalid text shows an error and leaves both Options and DialogResult unchanged.
 */
using System;
using System.Windows;
using ValdaLio.Core;

namespace ValdaLio.App;

public partial class VideoSettingsDialog : Window
{
    public VideoStreamOptions Options { get; private set; }

    /// <summary>Shows <paramref name="current"/>; they stay in <see cref="Options"/> until Apply.</summary>
    public VideoSettingsDialog(VideoStreamOptions current)
    {
        InitializeComponent();
        Options = current;
        QualityBox.SelectedIndex = (int)current.Quality;
        // Any MaxFPS other than 30 selects the second entry, which Apply maps back to 60.
        FrameRateBox.SelectedIndex = current.MaxFPS == 30 ? 0 : 1;
        LimitBandwidthBox.IsChecked = current.BandwidthLimitMbps is not null;
        BandwidthBox.Text = current.BandwidthLimitMbps?.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? "";
        BitrateModeBox.SelectedIndex = current.Adaptive ? 0 : 1;
        FixedBitrateBox.Text = current.FixedBitrateMbps.ToString(System.Globalization.CultureInfo.CurrentCulture);
        UpdateEnabled();
    }

    private void Mode_Changed(object sender, RoutedEventArgs e) => UpdateEnabled();

    private void UpdateEnabled()
    {
        // Returns early while these controls are still null, so a change event raised before they
        // exist does nothing.
        if (FixedBitrateBox is null || BandwidthBox is null) return;
        BandwidthBox.IsEnabled = LimitBandwidthBox.IsChecked == true;
        FixedBitrateBox.IsEnabled = BitrateModeBox.SelectedIndex == 1;
        // A quality preset chooses the automatic ceiling. Fixed mode uses the specific
        // bitrate target below, so its presets are irrelevant while that mode is selected.
        QualityBox.IsEnabled = BitrateModeBox.SelectedIndex == 0;
        if (QualityHint is not null)
        {
            // Index 0, and any unexpected index, fall to the default text.
            string standard = QualityBox.SelectedIndex switch { 1 => "18 Mbps at 1080p and 72 Mbps at 4K", 2 => "6 Mbps at 1080p and 24 Mbps at 4K", _ => "12 Mbps at 1080p and 48 Mbps at 4K" };
            QualityHint.Text = BitrateModeBox.SelectedIndex == 0
                ? $"Streaming adjusts to the connection and this PC. This preset targets {standard}."
                : "Fixed mode uses the bitrate target below. Quality presets apply in Adaptive mode.";
        }
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        double? cap = null;
        if (LimitBandwidthBox.IsChecked == true)
        {
            if (!TryRate(BandwidthBox.Text, out var value)) { ShowInvalid(); return; }
            cap = value;
        }
        // Adaptive mode keeps the previous fixed rate rather than reading the box, so stale or
        // invalid text in the disabled box cannot block Apply.
        double fixedRate = Options.FixedBitrateMbps;
        if (BitrateModeBox.SelectedIndex == 1 && !TryRate(FixedBitrateBox.Text, out fixedRate)) { ShowInvalid(); return; }
        // Math.Max maps a SelectedIndex of -1 (nothing selected) to the first quality.
        Options = new VideoStreamOptions((VideoQuality)Math.Max(0, QualityBox.SelectedIndex), FrameRateBox.SelectedIndex == 0 ? 30 : 60, BitrateModeBox.SelectedIndex == 0, cap, fixedRate).Normalize();
        DialogResult = true;
    }

    private void ShowInvalid()
    {
        ErrorText.Text = SupportErrors.Format("ERR065", "Enter a bitrate between 0.1 and 200 Mb/s.");
        ErrorText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The text is trimmed, and only digits and a decimal point are accepted. So "-1" and "1e2"
    /// fail to parse, while "0.05" parses but is below 0.1 and is rejected.
    /// </summary>
    internal static bool TryRate(string text, out double value) =>
        double.TryParse(text.Trim(), System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.CurrentCulture, out value) && value is >= .1 and <= 200;
}
