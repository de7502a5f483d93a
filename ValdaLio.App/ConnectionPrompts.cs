using System.Windows;
using ValdaLio.Core;

namespace ValdaLio.App;

/// <summary>
/// The App's answers to the questions ConnectionOrchestrator asks. The downgrade question is asked
/// with DowngradeDialog on the UI thread. Unlocking is never asked, because the App hands in no
/// IMacSetup, so it is declined.
/// </summary>
internal sealed class ConnectionPrompts(Window owner) : IConnectionPrompts
{
    /// <summary>A cancelled attempt is a denial and shows no dialog.</summary>
    public Task<bool> ConfirmDowngradeAsync(DowngradeRequest request, CancellationToken cancellationToken) =>
        cancellationToken.IsCancellationRequested
            ? Task.FromResult(false)
            : owner.Dispatcher.InvokeAsync(() => new DowngradeDialog(request) { Owner = owner }.ShowDialog() == true).Task;

    public Task<bool> ConfirmUnlockAsync(string host, CancellationToken cancellationToken) => Task.FromResult(false);
}
