using System.Runtime.InteropServices;

namespace ValdaLio.Platform.Windows;

/// <summary>The Win32 imports the low-level keyboard hook needs.</summary>
internal static class NativeMethods
{
    /// <summary>
    /// The hook type for SetWindowsHookEx that sees keyboard input system-wide rather than for one
    /// thread.
    /// </summary>
    internal const int WH_KEYBOARD_LL = 13;
    internal const int HC_ACTION = 0;
    /// <summary>
    /// Set for extended keys such as the right-hand Ctrl and Alt and the separate arrow keys.
    /// </summary>
    internal const uint LLKHF_EXTENDED = 0x01;
    /// <summary>
    /// Set on key release and clear on key press.
    /// </summary>
    internal const uint LLKHF_UP = 0x80;

    /// <summary>
    /// The delegate passed to SetWindowsHookEx must stay referenced while the hook is installed,
    /// because the native function pointer does not keep it alive.
    /// </summary>
    internal delegate nint LowLevelKeyboardProc(int code, nint wParam, nint lParam);

    /// <summary>KBDLLHOOKSTRUCT: what lParam points at for each key move.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct KbdLlHookStruct
    {
        public uint VkCode;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        /// <summary>
        /// ULONG_PTR, so nuint keeps the layout right in both 32- and 64-bit processes.
        /// </summary>
        public nuint ExtraInfo;
    }

    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", ExactSpelling = true, SetLastError = true)]
    internal static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc proc, nint module, uint threadId);

    [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx", ExactSpelling = true, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll", EntryPoint = "CallNextHookEx", ExactSpelling = true)]
    internal static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern nint GetModuleHandle(string? moduleName);
}
