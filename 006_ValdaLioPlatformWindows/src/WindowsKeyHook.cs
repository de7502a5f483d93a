namespace ValdaLio.Platform.Windows;

public readonly record struct KeyMessage(int VirtualKey, int ScanCode, bool Extended, bool Pressed);

/// <summary>Mac Command→Windows Ctrl (default) or →Win.</summary>
public enum KeyMapping { CtrlIsCommand, WinIsCommand }

/// <summary>
/// A low-level keyboard hook that reports key moves through a callback; at most one is active per process.
/// </summary>
public sealed class WindowsKeyHook : IDisposable
{
    private const int VK_LWIN = 0x5B;
    private const int VK_RWIN = 0x5C;

    // The hook currently active in this process.
    private static WindowsKeyHook? s_active;

    private readonly Action<KeyMessage> _onKey;
    private nint _handle;

    private WindowsKeyHook(Action<KeyMessage> onKey)
    {
        _onKey = onKey;
    }

    public void Dispose()
    {
        var handle = _handle;
        if (handle == 0)
        {
            return;
        }

        NativeMethods.UnhookWindowsHookEx(handle);
        _handle = 0;

        if (ReferenceEquals(s_active, this))
        {
            s_active = null;
        }
    }
}
