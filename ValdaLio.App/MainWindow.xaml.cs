using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ValdaLio.Client;
using ValdaLio.Core;
using ValdaLio.Diagnostics;
using ValdaLio.Platform.Windows;
using ValdaLio.Protocols.Oak;
using ValdaLio.Protocols.Rfb;
using ValdaLio.Stubs;

namespace ValdaLio.App;

/// <summary>
/// The one window: saved connections in the sidebar, the address box, and the remote screen. It
/// runs one connection attempt at a time and shows one session.
/// </summary>
public partial class MainWindow : Window
{
    private readonly Updater _updater;
    private readonly RecentConnectionsStore _recents = RecentConnectionsStore.CreateDefault();
    private readonly ViewerSettingsStore _viewerSettings = ViewerSettingsStore.CreateDefault();
    private readonly ErrorReportingConsentStore _consent = ErrorReportingConsentStore.CreateDefault();
    private CancellationTokenSource? _connecting;
    private IRemoteSession? _session;
    private WriteableBitmap? _bitmap;
    private WindowsKeyHook? _keyHook;
    private KeyMapping _keyMapping;
    private PointerButtons _buttons;
    private int _redrawQueued;

    internal MainWindow(Updater updater)
    {
        InitializeComponent();
        _updater = updater;
        _updater.Changed += (_, _) => RefreshUpdates();
        RefreshUpdates();
        RecentList.ItemsSource = _recents.Load();
        // A choice never saved shows unchecked, as at the first start.
        ErrorReportsItem.IsChecked = _consent.Load() == true;
    }

    /// <summary>Connects to a valdalio:// link, such as one given on the command line.</summary>
    public void OpenLink(string text)
    {
        if (!ConnectionLink.TryParse(text, out ConnectionLink? link))
        {
            StatusText.Text = ConnectionMessages.LinkInvalid;
            return;
        }
        Connect(link!.Address.ToString(), link.UserName);
    }

    private void Connect_Click(object sender, RoutedEventArgs e) => Connect(AddressBox.Text, null);

    private void RecentList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (RecentList.SelectedItem is RecentConnection entry) Connect(entry.Address, entry.UserName);
    }

    private void RecentList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (RecentList.SelectedItem is RecentConnection entry) AddressBox.Text = entry.Address;
        EditItem.IsEnabled = RecentList.SelectedItem is not null;
    }

    /// <summary>
    /// Asks for the credentials, runs the attempt, and asks again with the failure's message until
    /// it connects or the user cancels. userName pre-fills the login; null takes the recent entry's.
    /// </summary>
    private async void Connect(string text, string? userName)
    {
        if (_connecting is not null)
        {
            StatusText.Text = ConnectionMessages.Busy;
            return;
        }
        if (!HostAddress.TryParse(text, out HostAddress? address))
        {
            StatusText.Text = SupportErrors.Format("ERR055", HostAddress.FormatHint);
            return;
        }

        // The parsed spelling keys the recent entries and the viewer settings; a port in the
        // address is the Mac's Screen Sharing port.
        string key = address!.ToString();
        AddressBox.Text = key;
        var target = new ConnectionTarget(address.Host, address.Port ?? 5900);
        ViewerSettings settings = _viewerSettings.Get(key);
        RecentConnection? recent = RecentList.SelectedItem is RecentConnection selected && SameAddress(selected.Address, key)
            ? selected
            : _recents.Load().FirstOrDefault(entry => SameAddress(entry.Address, key));
        string user = userName ?? recent?.UserName ?? "";
        ConnectionMessage? error = null;

        using var cancellation = _connecting = new CancellationTokenSource();
        try
        {
            while (true)
            {
                var login = new LoginDialog(key, user, false, error) { Owner = this };
                if (login.ShowDialog() != true) return;
                user = login.UserName;

                ConnectionBreadcrumbs.Attempt attempt = ConnectionBreadcrumbs.Default.BeginAttempt();
                var orchestrator = new ConnectionOrchestrator(new OakSessionProvider(), new DestinationVerifier(),
                    new SshTunnelSessionProvider(KnownHostsStore.CreateDefault()), new DirectSessionProvider(),
                    PinStore.CreateDefault(), new ConnectionPrompts(this), null, attempt);
                SessionResult result;
                try
                {
                    result = await orchestrator.ConnectAsync(target, new Credentials(user, login.Password),
                        new Progress<string>(progress => StatusText.Text = progress), cancellation.Token);
                }
                catch (OperationCanceledException)
                {
                    // Disconnect during the attempt cancels it.
                    result = new SessionResult(ConnectOutcome.Fail(ConnectOutcomeKind.Cancelled));
                }

                // The support code is the ERR code of the message the user is shown; a success or a
                // cancellation shows none.
                ConnectionMessage? message = ConnectionMessages.Describe(result.Outcome,
                    ConnectionContext.From(target, user), result.Stage, result.Route);
                attempt.Complete(result, message?.Code ?? "");

                if (result.Session is { } session)
                {
                    // A store that can't be written costs the sidebar entry, not the session.
                    try { _recents.Add(new RecentConnection(key, user, DateTimeOffset.Now, session.Security, result.Route)); }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
                    RecentList.ItemsSource = _recents.Load();
                    ShowSession(session, target.Host, settings, attempt);
                    StatusText.Text = ConnectionMessages.PasswordWarning(login.Password) ?? $"Connected to {key}.";
                    return;
                }
                if (result.Outcome.Kind == ConnectOutcomeKind.Cancelled)
                {
                    StatusText.Text = ConnectionMessages.CancelledStatus(result.Outcome);
                    return;
                }
                StatusText.Text = "";
                error = message;
            }
        }
        finally
        {
            _connecting = null;
        }
    }

    private static bool SameAddress(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Shows the session in place of any earlier one, wires its events, and starts it.
    /// </summary>
    private void ShowSession(IRemoteSession session, string host, ViewerSettings settings, ConnectionBreadcrumbs.Attempt attempt)
    {
        // The earlier session's Closed still records its end, but no longer touches the window.
        _ = _session?.DisposeAsync();
        _session = session;
        _bitmap = null;
        _buttons = PointerButtons.None;
        _keyMapping = settings.WinIsCommand ? KeyMapping.WinIsCommand : KeyMapping.CtrlIsCommand;
        ScreenImage.Stretch = settings.ScaleToFit ? Stretch.Uniform : Stretch.None;
        ScreenScroller.HorizontalScrollBarVisibility = ScreenScroller.VerticalScrollBarVisibility =
            settings.ScaleToFit ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;

        session.FramebufferChanged += Session_FramebufferChanged;
        // Closed is raised on whichever thread ended the session.
        session.Closed += (_, e) => Dispatcher.BeginInvoke(() =>
        {
            attempt.SessionClosed(e.Reason);
            if (_session != session) return;
            ConnectionMessage? message = ConnectionMessages.DescribeDisconnect(e, host);
            StatusText.Text = message is null ? "Disconnected." : message.DisplayTitle + " " + message.Advice;
            _session = null;
            _bitmap = null;
            ScreenImage.Source = null;
            UpdateKeyHook();
        });
        Redraw();
        session.Start();
        UpdateKeyHook();
    }

    private void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        _connecting?.Cancel();
        _ = _session?.DisposeAsync();
    }

    /// <summary>Raised off the UI thread for each update; at most one redraw waits at a time.</summary>
    private void Session_FramebufferChanged(object? sender, EventArgs e)
    {
        if (Interlocked.Exchange(ref _redrawQueued, 1) == 0) Dispatcher.BeginInvoke(Redraw);
    }

    /// <summary>Copies what changed in the framebuffer into the bitmap, all of it after a resize.</summary>
    private void Redraw()
    {
        Interlocked.Exchange(ref _redrawQueued, 0);
        if (_session?.Framebuffer is not { } framebuffer) return;
        using (framebuffer.SyncRoot.EnterScope())
        {
            PixelRect dirty = framebuffer.TakeDirty();
            if (_bitmap is null || _bitmap.PixelWidth != framebuffer.Width || _bitmap.PixelHeight != framebuffer.Height)
            {
                ScreenImage.Source = _bitmap = new WriteableBitmap(framebuffer.Width, framebuffer.Height, 96, 96, PixelFormats.Bgr32, null);
                dirty = framebuffer.Bounds;
            }
            if (!dirty.IsEmpty)
                _bitmap.WritePixels(new Int32Rect(dirty.X, dirty.Y, dirty.Width, dirty.Height),
                    framebuffer.Pixels, framebuffer.Stride, dirty.X, dirty.Y);
        }
    }

    private void Screen_MouseMove(object sender, MouseEventArgs e) => SendPointer(e.GetPosition(ScreenImage), _buttons);

    private void Screen_MouseButton(object sender, MouseButtonEventArgs e)
    {
        PointerButtons button = e.ChangedButton switch
        {
            MouseButton.Left => PointerButtons.Left,
            MouseButton.Middle => PointerButtons.Middle,
            MouseButton.Right => PointerButtons.Right,
            _ => PointerButtons.None,
        };
        _buttons = e.ButtonState == MouseButtonState.Pressed ? _buttons | button : _buttons & ~button;
        // A click gives the screen the keyboard.
        if (e.ButtonState == MouseButtonState.Pressed) ScreenImage.Focus();
        // Capture keeps a drag going outside the image until the last button is released.
        if (_buttons == PointerButtons.None) ScreenImage.ReleaseMouseCapture();
        else ScreenImage.CaptureMouse();
        SendPointer(e.GetPosition(ScreenImage), _buttons);
    }

    /// <summary>Each notch is a press and release of the wheel bit.</summary>
    private void Screen_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        PointerButtons wheel = e.Delta > 0 ? PointerButtons.WheelUp : PointerButtons.WheelDown;
        Point position = e.GetPosition(ScreenImage);
        for (int notch = 0; notch < Math.Max(1, Math.Abs(e.Delta) / Mouse.MouseWheelDeltaForOneLine); notch++)
        {
            SendPointer(position, _buttons | wheel);
            SendPointer(position, _buttons);
        }
        // The remote screen scrolls, not the view around it.
        e.Handled = true;
    }

    /// <summary>Turns a point on the image, scaled or not, into framebuffer coordinates.</summary>
    private void SendPointer(Point position, PointerButtons buttons)
    {
        if (_session is null || _bitmap is null || ScreenImage.ActualWidth <= 0 || ScreenImage.ActualHeight <= 0) return;
        int x = Math.Clamp((int)(position.X * _bitmap.PixelWidth / ScreenImage.ActualWidth), 0, _bitmap.PixelWidth - 1);
        int y = Math.Clamp((int)(position.Y * _bitmap.PixelHeight / ScreenImage.ActualHeight), 0, _bitmap.PixelHeight - 1);
        _session.SendPointer(x, y, buttons);
    }

    private void Window_ActiveChanged(object? sender, EventArgs e) => UpdateKeyHook();

    private void Screen_FocusChanged(object sender, KeyboardFocusChangedEventArgs e) => UpdateKeyHook();

    /// <summary>Keys the hook forwards to the Mac are not acted on by the window as well.</summary>
    private void Screen_Key(object sender, RoutedEventArgs e) => e.Handled = _keyHook is not null;

    /// <summary>
    /// The keyboard hook is installed only while a session has focus: the window active, a session open
    /// and the keyboard on the remote screen.
    /// </summary>
    private void UpdateKeyHook()
    {
        if (IsActive && _session is not null && ScreenImage.IsKeyboardFocused)
        {
            _keyHook ??= WindowsKeyHook.Install(OnKey);
        }
        else
        {
            _keyHook?.Dispose();
            _keyHook = null;
        }
    }

    private void OnKey(KeyMessage key)
    {
        if (_session is not null && KeyTranslation.ToKeysym(key, _keyMapping) is uint keysym)
            _session.SendKey(keysym, key.Pressed);
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (RecentList.SelectedItem is not RecentConnection entry) return;
        var dialog = new EditConnectionDialog(entry.DisplayName, entry.Address, entry.UserName) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        _recents.Replace(entry, entry.Edit(dialog.Address, dialog.UserName, dialog.DisplayName));
        RecentList.ItemsSource = _recents.Load();
    }

    /// <summary>Edits the video options saved for the host in the address box.</summary>
    private void VideoSettings_Click(object sender, RoutedEventArgs e)
    {
        if (!HostAddress.TryParse(AddressBox.Text, out HostAddress? address))
        {
            StatusText.Text = SupportErrors.Format("ERR055", HostAddress.FormatHint);
            return;
        }
        string key = address!.ToString();
        ViewerSettings settings = _viewerSettings.Get(key);
        var dialog = new VideoSettingsDialog(settings.StreamOptions) { Owner = this };
        if (dialog.ShowDialog() == true) _viewerSettings.Set(key, settings with { Video = dialog.Options });
    }

    private void Licenses_Click(object sender, RoutedEventArgs e) => new LicensesDialog { Owner = this }.ShowDialog();

    private void AutomaticUpdates_Click(object sender, RoutedEventArgs e) => _updater.SetEnabled(AutomaticUpdatesItem.IsChecked);

    /// <summary>Saves the choice and applies it at once; a choice that can't be saved changes nothing.</summary>
    private void ErrorReports_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _consent.Save(ErrorReportsItem.IsChecked);
            CrashReporting.Apply(ErrorReportsItem.IsChecked);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = SupportErrors.Format("ERR063",
                "ValdaLio couldn't save your error-report choice. Check that your Windows profile is writable and try again.");
            ErrorReportsItem.IsChecked = _consent.Load() == true;
        }
    }

    private void CheckForUpdates_Click(object sender, RoutedEventArgs e) => _updater.CheckNow();

    private void RestartToUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_updater.Status == UpdateStatus.Ready) _updater.Restart();
    }

    /// <summary>Runs on the UI thread for every Updater change.</summary>
    private void RefreshUpdates()
    {
        AutomaticUpdatesItem.IsChecked = _updater.Enabled;
        CheckForUpdatesItem.IsEnabled = _updater.Enabled;
        RestartToUpdateItem.IsEnabled = _updater.Status == UpdateStatus.Ready;
        if (_updater.Error is { } error) StatusText.Text = error;
    }

    protected override void OnClosed(EventArgs e)
    {
        _keyHook?.Dispose();
        _connecting?.Cancel();
        _ = _session?.DisposeAsync();
        base.OnClosed(e);
    }
}
