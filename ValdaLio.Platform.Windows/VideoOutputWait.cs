using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace ValdaLio.Platform.Windows;

// A short synchronous wait on a waitable timer created with
// CREATE_WAITABLE_TIMER_HIGH_RESOLUTION. Falls back to Thread.Sleep(1) when the
// timer is unavailable or cannot be armed.
internal sealed class VideoOutputWait : IDisposable
{
    private const int CreateWaitableTimerHighResolution = 0x00000002;
    private const uint TimerAllAccess = 0x001F0003;

    private readonly SafeWaitHandle _timer = CreateWaitableTimerExW(
        0, null, CreateWaitableTimerHighResolution, TimerAllAccess);

    // A relative due time of -5000 x 100 ns is a 0.5 ms wait.
    internal void Pause()
    {
        if (!_timer.IsInvalid)
        {
            long dueTime = -5_000L;
            if (SetWaitableTimerEx(_timer, in dueTime, 0, 0, 0, 0, 0))
            {
                WaitForSingleObject(_timer, 10);
                return;
            }
        }

        Thread.Sleep(1);   // fallback: the waitable timer is unavailable
    }

    [DllImport("kernel32.dll", EntryPoint = "CreateWaitableTimerExW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern SafeWaitHandle CreateWaitableTimerExW(
        nint attributes, string? name, uint flags, uint access);

    [DllImport("kernel32.dll", EntryPoint = "SetWaitableTimerEx", ExactSpelling = true)]
    private static extern bool SetWaitableTimerEx(
        SafeWaitHandle timer, in long due, int period, nint callback, nint state, nint reason, uint tolerance);

    [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject", ExactSpelling = true)]
    private static extern uint WaitForSingleObject(SafeWaitHandle handle, uint milliseconds);

    public void Dispose() => _timer.Dispose();
}
