using System.Runtime.InteropServices;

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

    // Kept in a field so the collector doesn't free the delegate while Windows still calls it.
    private readonly NativeMethods.LowLevelKeyboardProc _proc;

    private WindowsKeyHook(Action<KeyMessage> onKey)
    {
        _onKey = onKey;
        _proc = HookProc;
    }

    /// <summary>
    /// Installs the low-level keyboard hook (WH_KEYBOARD_LL) on the calling thread, which must pump messages,
    /// replacing the one already active. Every key move is reported to <paramref name="onKey"/>; the Windows
    /// keys are also kept from Windows, so they reach the Mac instead of opening the Start menu.
    /// </summary>
    public static WindowsKeyHook Install(Action<KeyMessage> onKey)
    {
        s_active?.Dispose();
        var hook = new WindowsKeyHook(onKey);
        hook._handle = NativeMethods.SetWindowsHookEx(
            NativeMethods.WH_KEYBOARD_LL, hook._proc, NativeMethods.GetModuleHandle(null), 0);
        if (hook._handle == 0)
        {
            throw new System.ComponentModel.Win32Exception();
        }

        s_active = hook;
        return hook;
    }

    private nint HookProc(int code, nint wParam, nint lParam)
    {
        if (code == NativeMethods.HC_ACTION)
        {
            var data = Marshal.PtrToStructure<NativeMethods.KbdLlHookStruct>(lParam);
            _onKey(new KeyMessage(
                (int)data.VkCode,
                (int)data.ScanCode,
                (data.Flags & NativeMethods.LLKHF_EXTENDED) != 0,
                (data.Flags & NativeMethods.LLKHF_UP) == 0));
            if (data.VkCode is VK_LWIN or VK_RWIN)
            {
                return 1;
            }
        }

        return NativeMethods.CallNextHookEx(_handle, code, wParam, lParam);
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
