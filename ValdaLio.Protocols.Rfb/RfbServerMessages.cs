namespace ValdaLio.Protocols.Rfb;

/// <summary>The server-to-client message types of RFC 6143 §7.6.</summary>
public static class RfbServerMessages
{
    public const byte FramebufferUpdate = 0;
    public const byte SetColorMap = 1;
    public const byte Bell = 2;
    public const byte ServerCutText = 3;
}
