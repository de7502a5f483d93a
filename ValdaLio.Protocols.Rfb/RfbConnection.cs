using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using ValdaLio.Core;

namespace ValdaLio.Protocols.Rfb;

/// <summary>
/// The RFB handshake up to the first server message: version, Apple's Diffie-Hellman login
/// (security type 30) and initialisation.
/// </summary>
public sealed class RfbConnection(Stream stream)
{
    private const byte AppleLogin = 30;
    private const int MaxDesktopSize = 16384;
    private const int MaxTextLength = 64 * 1024;

    private readonly RfbReader _reader = new(stream);
    private byte[] _securityTypes = [];

    /// <summary>The server's banner without the newline, e.g. "RFB 003.889".</summary>
    public string ServerVersion { get; private set; } = "";

    /// <summary>
    /// Reads the version banner, answers 3.8 and reads the offered security types.
    /// </summary>
    public async Task NegotiateAsync(CancellationToken cancellationToken)
    {
        var banner = new byte[12];
        await _reader.ReadExactlyAsync(banner, cancellationToken);
        var text = Encoding.ASCII.GetString(banner);
        // The banner is always 12 bytes, "RFB xxx.yyy\n", with three decimal digits in each part.
        if (!text.StartsWith("RFB ", StringComparison.Ordinal) || text[7] != '.' || text[11] != '\n'
            || !int.TryParse(text.AsSpan(4, 3), NumberStyles.None, CultureInfo.InvariantCulture, out var major)
            || !int.TryParse(text.AsSpan(8, 3), NumberStyles.None, CultureInfo.InvariantCulture, out var minor))
        {
            throw new RfbProtocolException("The server is not an RFB server", ConnectReason.NotScreenSharing);
        }
        ServerVersion = text[..11];
        // "RFB 003.889" parses as major 3, minor 889, so it is accepted. Any major version above 3
        // passes too. The reply is always 3.8.
        if (major < 3 || (major == 3 && minor < 8))
            throw new RfbProtocolException($"Unsupported server version {ServerVersion}", ConnectReason.UnsupportedVersion);

        await stream.WriteAsync("RFB 003.008\n"u8.ToArray(), cancellationToken);
        await stream.FlushAsync(cancellationToken);

        var count = await _reader.ReadByteAsync(cancellationToken);
        // A count of zero means the server refuses the connection, and a reason string follows.
        if (count == 0)
            throw new RfbProtocolException(await ReadTextAsync(cancellationToken), ConnectReason.RefusedBeforeLogin);
        _securityTypes = new byte[count];
        await _reader.ReadExactlyAsync(_securityTypes, cancellationToken);
    }

    /// <summary>
    /// Apple's Diffie-Hellman login: the user name and password, each NUL-terminated in 64 bytes,
    /// encrypted with AES-128-ECB under the MD5 of the shared secret.
    /// </summary>
    public async Task<ConnectOutcome> AuthenticateAppleAsync(Credentials credentials, CancellationToken cancellationToken)
    {
        if (!_securityTypes.Contains(AppleLogin))
        {
            return ConnectOutcome.Fail(ConnectOutcomeKind.NotSupported, ConnectReason.NoAppleLogin,
                "Offered: " + string.Join(", ", _securityTypes.Select(SecurityTypeNames.Describe)));
        }

        var user = Encoding.UTF8.GetBytes(credentials.UserName);
        var password = Encoding.UTF8.GetBytes(credentials.Password);
        // Each field is 64 bytes and ends in a NUL, so at most 63 bytes of UTF-8 fit. The limit is
        // on bytes, not characters.
        if (user.Length > 63)
            return ConnectOutcome.Fail(ConnectOutcomeKind.AuthFailed, ConnectReason.UserNameTooLong);
        if (password.Length > 63)
            return ConnectOutcome.Fail(ConnectOutcomeKind.AuthFailed, ConnectReason.PasswordTooLong);

        await stream.WriteAsync(new[] { AppleLogin }, cancellationToken);
        await stream.FlushAsync(cancellationToken);

        // The server sends the generator, the key length, then the prime and its public key, each
        // keyLength bytes.
        var generator = await _reader.ReadUInt16Async(cancellationToken);
        var keyLength = await _reader.ReadUInt16Async(cancellationToken);
        if (keyLength == 0)
            throw new RfbProtocolException("The server sent an empty key", ConnectReason.InvalidServerData);
        var keys = new byte[keyLength * 2];
        await _reader.ReadExactlyAsync(keys, cancellationToken);
        var prime = new BigInteger(keys.AsSpan(0, keyLength), isUnsigned: true, isBigEndian: true);
        var serverKey = new BigInteger(keys.AsSpan(keyLength), isUnsigned: true, isBigEndian: true);

        var privateKey = new BigInteger(RandomNumberGenerator.GetBytes(keyLength), isUnsigned: true, isBigEndian: true);
        var publicKey = BigInteger.ModPow(generator, privateKey, prime);
        var secret = BigInteger.ModPow(serverKey, privateKey, prime);

        // The random fill means the bytes after each NUL terminator are random rather than zero.
        var plain = RandomNumberGenerator.GetBytes(128);
        user.CopyTo(plain, 0);
        // user.Length is at most 63, so the terminator always stays inside the first 64-byte
        // field.
        plain[user.Length] = 0;
        password.CopyTo(plain, 64);
        plain[64 + password.Length] = 0;

        using var aes = Aes.Create();
        // The secret is padded to keyLength bytes, so leading zero bytes are hashed too. Both
        // sides must hash the same length. MD5's 16 bytes make the AES-128 key.
        aes.Key = MD5.HashData(ToBytes(secret, keyLength));
        // 128 encrypted bytes, then the client's public key in keyLength bytes.
        var message = new byte[128 + keyLength];
        // 128 bytes is exactly eight AES blocks, so no padding is needed.
        aes.EncryptEcb(plain, message.AsSpan(0, 128), PaddingMode.None);
        ToBytes(publicKey, keyLength).CopyTo(message, 128);
        await stream.WriteAsync(message, cancellationToken);
        await stream.FlushAsync(cancellationToken);

        // A result of 0 is success. Any other value is followed by a reason string.
        if (await _reader.ReadUInt32Async(cancellationToken) == 0)
            return ConnectOutcome.Success();
        return ConnectOutcome.Fail(ConnectOutcomeKind.AuthFailed, await ReadTextAsync(cancellationToken));
    }

    /// <summary>Sends ClientInit asking to share the desktop, then reads ServerInit.</summary>
    public async Task<ServerInit> InitializeAsync(CancellationToken cancellationToken)
    {
        // The shared flag is 1, so other clients already connected stay connected.
        await stream.WriteAsync(new byte[] { 1 }, cancellationToken);
        await stream.FlushAsync(cancellationToken);

        // Width u16, height u16 and the 16-byte pixel format. The name length and the name follow
        // and are read by ReadTextAsync.
        var header = new byte[4 + PixelFormat.Size];
        await _reader.ReadExactlyAsync(header, cancellationToken);
        var width = BinaryPrimitives.ReadUInt16BigEndian(header);
        var height = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
        // Both sides must be in 1..16384.
        if (width is 0 or > MaxDesktopSize || height is 0 or > MaxDesktopSize)
            throw new RfbProtocolException($"Implausible desktop size {width}x{height}", ConnectReason.InvalidDesktopSize);

        var name = await ReadTextAsync(cancellationToken);
        return new ServerInit(width, height, PixelFormat.Parse(header.AsSpan(4)), name);
    }

    /// <summary>A u32 length and that many bytes of UTF-8, as reasons and the desktop name come.</summary>
    private async Task<string> ReadTextAsync(CancellationToken cancellationToken)
    {
        var length = await _reader.ReadUInt32Async(cancellationToken);
        // Without this cap, a u32 length could ask for up to 4 GiB.
        if (length > MaxTextLength)
            throw new RfbProtocolException($"Implausible text length {length}", ConnectReason.InvalidServerData);
        var text = new byte[length];
        await _reader.ReadExactlyAsync(text, cancellationToken);
        return Encoding.UTF8.GetString(text);
    }

    /// <summary>The value as exactly length bytes, big-endian, left-padded with zeros.</summary>
    private static byte[] ToBytes(BigInteger value, int length)
    {
        var bytes = new byte[length];
        var raw = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        // The value must fit in length bytes, or the negative offset makes CopyTo throw. A ModPow
        // result is below a keyLength-byte prime, so it always fits. For example, 0x0102 at length
        // 4 gives 00 00 01 02.
        raw.CopyTo(bytes, length - raw.Length);
        return bytes;
    }
}
