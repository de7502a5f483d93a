using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using ValdaLio.Core;
using ValdaLio.Diagnostics;
using Velopack;

namespace ValdaLio.App;

/// <summary>
/// Background update lifecycle. At most one check runs at a time, and every status change reaches
/// listeners on the UI dispatcher once Start has captured it.
/// </summary>
internal sealed class Updater : IDisposable
{
    public const string ReleaseFeed = "https://releases.example/";

    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);
    private readonly UpdateManager _manager;
    private readonly UpdateAttemptStore _attempts = UpdateAttemptStore.CreateDefault();
    private readonly SemaphoreSlim _checking = new(1, 1);
    private readonly AutomaticUpdatesStore _settings = AutomaticUpdatesStore.CreateDefault();
    private System.Windows.Threading.Dispatcher? _ui;
    private CancellationTokenSource? _lifetime;
    private volatile bool _enabled;

    public Updater()
    {
        _enabled = _settings.Load();
        string? feed = Environment.GetEnvironmentVariable("VALDALIO_UPDATE_FEED");
        // An empty or unset environment value falls back to the built-in feed, so only a non-empty
        // override redirects updates.
        string source = feed is { Length: > 0 } ? feed : ReleaseFeed;
        _manager = new UpdateManager(source);
    }

    public event EventHandler? Changed;
    public UpdateStatus Status { get; private set; }
    public string? Version { get; private set; }
    public string? Error { get; private set; }
    public bool Enabled => _enabled;

    public void SetEnabled(bool enabled)
    {
        // Persist first, so the stored preference matches even if the restart below throws.
        _settings.Save(enabled);
        _enabled = enabled;
        // Cancels any in-flight check; its late result is then dropped by Post's token test, and
        // the status resets before a fresh lifecycle begins.
        Stop();
        Set(UpdateStatus.None, null, null);
        if (enabled) Start();
    }

    private void Stop()
    {
        _lifetime?.Cancel();
        _lifetime = null;
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Installs an update that was downloaded earlier but not yet applied, relaunching
    /// with the given argument.
    /// </summary>
    public void InstallPendingAtStartup(string argument)
    {
        // Returns quietly when the app is not running from a Velopack installation, for example a
        // development build.
        if (!Enabled || !_manager.IsInstalled) return;
        VelopackAsset? pending = _manager.UpdatePendingRestart;
        if (pending is null) return;
        string version = pending.Version.ToString();
        if (!_attempts.ShouldTry(version))
        {
            // Do not block startup after repeated failures, but also do not leave the
            // state looking healthy. Surface it instead.
            Set(UpdateStatus.InstallFailed, version, "It didn't install the last time ValdaLio started.");
            return;
        }
        // Record before applying, because this installation restarts the current process.
        try { _attempts.Record(version); } catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { Set(UpdateStatus.Ready, version, null); return; }
        // An empty argument relaunches with no arguments rather than one empty argument.
        Install(pending, argument.Length == 0 ? null : [argument]);
    }

    public void Start()
    {
        // A non-null lifetime means a loop is already running; a second Start is a no-op.
        if (!Enabled || !_manager.IsInstalled || _lifetime is not null) return;
        // Captured on the calling thread, so Start must be called from the UI thread for Post to
        // marshal correctly.
        _ui = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        var lifetime = _lifetime = new CancellationTokenSource();
        var token = lifetime.Token;
        // The whole lifecycle runs off the UI thread, so a slow update check never
        // freezes the app.
        _ = Task.Run(async () =>
        {
            // Check now rather than waiting a full interval, so a fresh install does not
            // have to stay open for four hours to find out it is out of date.
            try
            {
                using var timer = new PeriodicTimer(CheckInterval);
                do await CheckAsync(token);
                while (await timer.WaitForNextTickAsync(token));
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            finally { lifetime.Dispose(); }
        });
    }

    public void CheckNow()
    {
        // Only works while the lifecycle is running; the manual check shares its token, so Stop
        // also silences it.
        if (!Enabled || _lifetime is not { } lifetime) return;
        var token = lifetime.Token;
        _ = Task.Run(() => CheckAsync(token));
    }

    public void Restart()
    {
        if (!Enabled) return;
        VelopackAsset? pending = _manager.UpdatePendingRestart;
        if (pending is null)
        {
            Set(UpdateStatus.DownloadFailed, null, "The downloaded update is missing.");
            return;
        }
        // Record before applying, because this installation restarts the current process.
        try { _attempts.Record(pending.Version.ToString()); } catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { }
        Install(pending);
    }

    /// <summary>
    /// Replaces the running release and relaunches it.
    /// </summary>
    private void Install(VelopackAsset pending, string[]? restartArguments = null)
    {
        if (!Enabled) return;
        try
        {
            _manager.ApplyUpdatesAndRestart(pending, restartArguments);
        }
        catch (Exception e)
        {
            CrashReporting.ReportUnexpected(e);
            Set(UpdateStatus.InstallFailed, pending.Version.ToString(), e.Message);
        }
    }

    private async Task CheckAsync(CancellationToken token)
    {
        if (!Enabled || token.IsCancellationRequested) return;
        // Serialises the periodic and manual checks so two downloads of the same release never
        // overlap.
        await _checking.WaitAsync();
        try
        {
            // Re-checked after the wait, since updates may have been switched off while queued.
            if (!Enabled || token.IsCancellationRequested) return;
            UpdateInfo? update = await _manager.CheckForUpdatesAsync();
            // The network call has no cancellation; the user may have turned updates off
            // at any point it was in flight, and that answer must not apply.
            if (update is null)
            {
                // No update available clears a stale download failure but leaves Ready or
                // InstallFailed intact.
                Post(() => { if (Status == UpdateStatus.DownloadFailed) Set(UpdateStatus.None, null, null); }, token);
                return;
            }
            token.ThrowIfCancellationRequested();
            await _manager.DownloadUpdatesAsync(update, cancelToken: token);
            string version = update.TargetFullRelease.Version.ToString();
            Post(() =>
            {
                // `install failed` is not overwritten by a later successful check of the same release.
                if (Status != UpdateStatus.InstallFailed || Version != version) Set(UpdateStatus.Ready, version, null);
            }, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        // An unreachable feed or a dropped connection is expected while offline, so the
        // background check stays quiet about it.
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or TimeoutException) { }
        catch (Exception e)
        {
            CrashReporting.ReportUnexpected(e);
            Post(() => Set(UpdateStatus.DownloadFailed, null, e.Message), token);
        }
        finally { _checking.Release(); }
    }

    /// <summary>
    /// Runs on the UI thread when one was captured, and drops the action if updates were disabled
    /// or this lifecycle cancelled before it ran.
    /// </summary>
    private void Post(Action action, CancellationToken token)
    {
        if (_ui is { } ui)
            ui.BeginInvoke(() => { if (Enabled && !token.IsCancellationRequested) action(); });
        else
            if (Enabled && !token.IsCancellationRequested) action();
    }

    private void Set(UpdateStatus status, string? version, string? error)
    {
        (Status, Version, Error) = (status, version, error);
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
