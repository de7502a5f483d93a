using ValdaLio.Platform.Windows;

namespace ValdaLio.Tests.Platform;

public sealed class KeyTranslationTests
{
    [Theory]
    [InlineData(0x41, 0x61u)]      // A -> a: the Mac applies Shift itself
    [InlineData(0x37, 0x37u)]      // 7
    [InlineData(0xBA, 0x3Bu)]      // ; is sent unshifted, as on a US layout
    [InlineData(0x7B, 0xFFC9u)]    // F12
    [InlineData(0x2E, 0xFFFFu)]    // Delete
    [InlineData(0xA1, 0xFFE2u)]    // right Shift
    [InlineData(0xA5, 0xFFE7u)]    // right Alt -> Option
    [InlineData(0x2D, null)]       // Insert isn't sent
    public void KeysTranslateToUsKeysymsWhateverTheMapping(int virtualKey, uint? keysym)
    {
        foreach (var mapping in new[] { KeyMapping.CtrlIsCommand, KeyMapping.WinIsCommand })
        {
            Assert.Equal(keysym, KeyTranslation.ToKeysym(new KeyMessage(virtualKey, 0, false, true), mapping));
        }
    }

    [Theory]
    [InlineData(KeyMapping.CtrlIsCommand, 0xA2, MacKeysyms.Command)]
    [InlineData(KeyMapping.CtrlIsCommand, 0xA3, MacKeysyms.Command)]
    [InlineData(KeyMapping.CtrlIsCommand, 0x5B, MacKeysyms.ControlLeft)]
    [InlineData(KeyMapping.CtrlIsCommand, 0x5C, MacKeysyms.ControlRight)]
    [InlineData(KeyMapping.WinIsCommand, 0x5B, MacKeysyms.Command)]
    [InlineData(KeyMapping.WinIsCommand, 0x5C, MacKeysyms.Command)]
    [InlineData(KeyMapping.WinIsCommand, 0xA2, MacKeysyms.ControlLeft)]
    [InlineData(KeyMapping.WinIsCommand, 0xA3, MacKeysyms.ControlRight)]
    public void CommandComesFromCtrlOrWinAsTheMappingSays(KeyMapping mapping, int virtualKey, uint keysym)
    {
        Assert.Equal(keysym, KeyTranslation.ToKeysym(new KeyMessage(virtualKey, 0, false, true), mapping));
    }
}
