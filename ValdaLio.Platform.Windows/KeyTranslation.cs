namespace ValdaLio.Platform.Windows;

/// <summary>
/// Turns a Windows key move into the X11 keysym <c>RfbSession.SendKey</c> takes, as on a US layout.
/// </summary>
public static class KeyTranslation
{
    /// <summary>
    /// X11 keysym for a Windows key move, or null for a key that isn't sent. Letters give lowercase
    /// keysyms and punctuation its unshifted one, because the Mac applies Shift itself.
    /// </summary>
    public static uint? ToKeysym(KeyMessage key, KeyMapping mapping)
    {
        int vk = key.VirtualKey;
        bool winIsCommand = mapping == KeyMapping.WinIsCommand;
        return vk switch
        {
            >= 0x41 and <= 0x5A => (uint)(vk + 0x20),             // A-Z -> a-z
            >= 0x30 and <= 0x39 or 0x20 => (uint)vk,              // 0-9, space
            >= 0x70 and <= 0x7B => (uint)(0xFFBE + vk - 0x70),    // F1-F12
            0x08 => 0xFF08,                                       // Backspace
            0x09 => 0xFF09,                                       // Tab
            0x0D => 0xFF0D,                                       // Enter
            0x1B => 0xFF1B,                                       // Escape
            0x21 => 0xFF55,                                       // Page Up
            0x22 => 0xFF56,                                       // Page Down
            0x23 => 0xFF57,                                       // End
            0x24 => 0xFF50,                                       // Home
            0x25 => 0xFF51,                                       // Left
            0x26 => 0xFF52,                                       // Up
            0x27 => 0xFF53,                                       // Right
            0x28 => 0xFF54,                                       // Down
            0x2E => 0xFFFF,                                       // Delete
            0xBA => ';',
            0xBB => '=',
            0xBC => ',',
            0xBD => '-',
            0xBE => '.',
            0xBF => '/',
            0xC0 => '`',
            0xDB => '[',
            0xDC => '\\',
            0xDD => ']',
            0xDE => '\'',
            0xA0 => MacKeysyms.ShiftLeft,
            0xA1 => MacKeysyms.ShiftRight,
            0xA4 or 0xA5 => MacKeysyms.Option,                    // Alt
            0xA2 => winIsCommand ? MacKeysyms.ControlLeft : MacKeysyms.Command,
            0xA3 => winIsCommand ? MacKeysyms.ControlRight : MacKeysyms.Command,
            0x5B => winIsCommand ? MacKeysyms.Command : MacKeysyms.ControlLeft,   // VK_LWIN
            0x5C => winIsCommand ? MacKeysyms.Command : MacKeysyms.ControlRight,  // VK_RWIN
            _ => null,
        };
    }
}
