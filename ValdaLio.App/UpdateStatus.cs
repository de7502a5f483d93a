/*
 * Defines four update states: none, ready, and two failure kinds.
 */
namespace ValdaLio.App;

internal enum UpdateStatus
{
    None,
    Ready,
    InstallFailed,
    DownloadFailed
}
