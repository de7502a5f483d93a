using System.Buffers.Binary;

namespace ValdaLio.Protocols.Rfb;

/// <summary>
/// Reads big-endian RFB values from a stream, counting the bytes it consumes; the end of the
/// stream is an <see cref="EndOfStreamException"/>.
/// </summary>
public sealed class RfbReader(Stream stream)
{
    /// <summary>
    /// All the small reads share this buffer, so only one read may run at a time.
    /// </summary>
    private readonly byte[] _scratch = new byte[8192];
    private long _bytesConsumed;

    /// <summary>
    /// Interlocked lets another thread read the count while reading goes on.
    /// </summary>
    public long BytesConsumed => Interlocked.Read(ref _bytesConsumed);

    public async ValueTask<byte> ReadByteAsync(CancellationToken cancellationToken)
    {
        await ReadExactlyAsync(_scratch.AsMemory(0, 1), cancellationToken);
        return _scratch[0];
    }

    public async ValueTask<ushort> ReadUInt16Async(CancellationToken cancellationToken)
    {
        await ReadExactlyAsync(_scratch.AsMemory(0, 2), cancellationToken);
        return BinaryPrimitives.ReadUInt16BigEndian(_scratch);
    }

    public async ValueTask<int> ReadInt32Async(CancellationToken cancellationToken)
    {
        await ReadExactlyAsync(_scratch.AsMemory(0, 4), cancellationToken);
        return BinaryPrimitives.ReadInt32BigEndian(_scratch);
    }

    public async ValueTask<uint> ReadUInt32Async(CancellationToken cancellationToken)
    {
        await ReadExactlyAsync(_scratch.AsMemory(0, 4), cancellationToken);
        return BinaryPrimitives.ReadUInt32BigEndian(_scratch);
    }

    public async ValueTask ReadExactlyAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        await stream.ReadExactlyAsync(buffer, cancellationToken);
        // Bytes are counted only after a full read. A read that ends the stream or is cancelled
        // adds nothing, even if part of the data was consumed.
        Interlocked.Add(ref _bytesConsumed, buffer.Length);
    }

    public async ValueTask SkipAsync(long count, CancellationToken cancellationToken)
    {
        while (count > 0)
        {
            // A chunk is at most 8192, so the cast cannot overflow. A count of zero or less reads
            // nothing.
            var chunk = (int)Math.Min(count, _scratch.Length);
            await ReadExactlyAsync(_scratch.AsMemory(0, chunk), cancellationToken);
            count -= chunk;
        }
    }
}
