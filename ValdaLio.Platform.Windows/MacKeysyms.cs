using System.Security.Principal;
using Microsoft.Win32;
using ValdaLio.Core;

namespace ValdaLio.Platform.Windows;

/// <summary>X11 keysyms for the Mac modifier keys.</summary>
public static class MacKeysyms
{
    public const uint Command = 0xFFE9;
    public const uint Option = 0xFFE7;
    public const uint ControlLeft = 0xFFE3;
    public const uint ControlRight = 0xFFE4;
    public const uint ShiftLeft = 0xFFE1;
    public const uint ShiftRight = 0xFFE2;
}
