namespace ValdaLio.Protocols.Rfb;

/// <summary>The outcome of probing one encoding, with an optional note on what was seen instead.</summary>
public sealed record EncodingProbeResult(int Encoding, EncodingSupport Support, string? Detail = null)
{
    public string Name => RfbEncodings.Describe(Encoding);
}
