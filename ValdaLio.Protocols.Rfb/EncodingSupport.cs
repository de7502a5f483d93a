namespace ValdaLio.Protocols.Rfb;

/// <summary>What a probe found out about one encoding; EncodingProbe.Summarize groups in this order.</summary>
public enum EncodingSupport
{
    Supported,
    NotSupported,
    NoAnswer,
}
