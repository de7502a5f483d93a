/*
 * Runs one RFB client session over a stream using three loops that share one cancellation token.
 * The receive loop parses server messages, checks each rectangle against the known screen size and
 * reads its payload. It then queues a closure into a bounded channel, and a single decode worker
 * runs those closures in wire order to change the framebuffer. Client messages go through an
 * unbounded channel that the send loop writes and flushes. Start must be called once, after the
 * events are wired; Close tears everything down once and raises Closed. DisposeAsync waits for all
 * three loops before freeing the decoder.
 */
using System.Buffers;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading.Channels;
using ValdaLio.Core;

namespace ValdaLio.Protocols.Rfb;

public sealed class RfbSession : IRemoteSession, IAsyncDisposable
{
    /// <summary>
    /// Band size for Raw rectangles; for example a 1920-pixel row is 7680 bytes, so 1048576 / 7680
    /// gives 136 rows per band.
    /// </summary>
    private const int RawChunkBytes = 1024 * 1024;
    /// <summary>
    /// Largest server cut text length accepted before the session fails with a protocol error.
    /// </summary>
    private const int MaxClipboardLength = 16 * 1024 * 1024;
    /// <summary>
    /// When this many decode actions are pending, the receive loop waits in QueueDecodeAsync until
    /// the worker catches up.
    /// </summary>
    private const int DecodeQueueLength = 8;

    /// <summary>
    /// Sent in SetEncodings; ReadUpdateAsync rejects any rectangle whose encoding is not in this
    /// list.
    /// </summary>
    private static readonly int[] SupportedEncodings =
        [ RfbEncodings.Zrle, RfbEncodings.CopyRect, RfbEncodings.Raw,
          RfbEncodings.Cursor, RfbEncodings.DesktopSize ];

    private readonly Stream _stream;
    private readonly RfbReader _reader;
    private readonly IDisposable? _transport;
    private readonly IRemoteCursorSource? _cursorSource;
    /// <summary>
    /// Cursor decoded from the stream; Cursor returns it only when there is no transport cursor
    /// source.
    /// </summary>
    private CursorShape? _rfbCursor;
    /// <summary>
    /// Unbounded, so Enqueue never waits; SendLoopAsync is its only reader.
    /// </summary>
    private readonly Channel<byte[]> _outgoing =
        Channel.CreateUnbounded<byte[]>(
            new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Only the receive loop writes here and only DecodeLoopAsync reads, which lets the channel use
    /// its single-reader and single-writer modes.
    /// </summary>
    private readonly Channel<Action> _decodeQueue =
        Channel.CreateBounded<Action>(
            new BoundedChannelOptions(DecodeQueueLength)
            {
                SingleReader = true,
                SingleWriter = true
            });
    private readonly CancellationTokenSource _cancellation = new();
    private readonly ZrleDecoder _zrle = new();
    /// <summary>
    /// Replaced by Start, so DisposeAsync on a session that never started awaits already completed
    /// tasks.
    /// </summary>
    private Task _receiveTask = Task.CompletedTask;
    private Task _sendTask = Task.CompletedTask;
    private Task _decodeTask = Task.CompletedTask;

    /// <summary>
    /// Set from 0 to 1 by Start with Interlocked.Exchange, so a second Start throws.
    /// </summary>
    private int _started;
    /// <summary>
    /// Screen size as the receive loop sees it. A DesktopSize rectangle updates it at once, before
    /// the queued framebuffer resize runs.
    /// </summary>
    private PixelRect _screen;
    /// <summary>
    /// Set to 1 by the first Close; any later Close returns without doing anything.
    /// </summary>
    private int _closed;

    // Throughput accounting, shared between the receive loop and the decode worker.
    private readonly Dictionary<int, long> _bytesByEncoding = [];
    /// <summary>
    /// Timestamp of the last finished update, or of the first request; the time until the next
    /// update arrives is counted as waiting.
    /// </summary>
    private long _idleSince;
    /// <summary>
    /// The counters are added to with Interlocked and read with Interlocked.Read in GetStatistics.
    /// They are Stopwatch ticks, except _updates, which counts updates.
    /// </summary>
    private long _updates;
    private long _waitingTicks;
    private long _receivingTicks;
    private long _decodingTicks;

    /// <summary>
    /// The framebuffer and _screen start at the ServerInit size. The optional transport is disposed
    /// by Close.
    /// </summary>
    public RfbSession(
        Stream stream, ServerInit serverInit, SecurityLevel security,
        IDisposable? transport = null, string serverDescription = "")
    {
        ServerDescription = serverDescription;
        _stream = stream;
        _reader = new RfbReader(stream);
        _transport = transport;

        // Transports that compose cursors themselves deliver native cursor
        // shapes; everything else gets the shape decoded from the stream.
        _cursorSource = (transport as IRemoteCursorTransport)?.CursorSource;
        // DisposeAsync removes this handler.
        if (_cursorSource != null)
            _cursorSource.CursorChanged += OnCursorChanged;

        Security = security;
        DesktopName = serverInit.Name;
        Framebuffer = new Framebuffer(serverInit.Width, serverInit.Height);
        _screen = Framebuffer.Bounds;
    }

    public SecurityLevel Security { get; }
    public string DesktopName { get; }
    public string ServerDescription { get; }
    public Framebuffer Framebuffer { get; }
    /// <summary>
    /// A transport cursor source takes precedence over the shape decoded from the stream.
    /// </summary>
    public CursorShape? Cursor => _cursorSource?.Cursor ?? _rfbCursor;
    public bool HasReliableCursor => _cursorSource != null;

    /// <summary>
    /// Raises the event again with this session as the sender.
    /// </summary>
    private void OnCursorChanged(object? sender, EventArgs e)
        => CursorChanged?.Invoke(this, e);

    /// <summary>Every encoding type number seen so far.</summary>
    public IReadOnlyList<int> ObservedEncodings
    {
        get
        {
            // Copies the keys under the lock, because the receive loop adds entries while callers
            // read this list.
            lock (_bytesByEncoding)
                return [.. _bytesByEncoding.Keys];
        }
    }

    public event EventHandler? FramebufferChanged;
    public event EventHandler? CursorChanged;
    public event EventHandler<SessionClosedEventArgs>? Closed;

    /// <summary>
    /// Starts the loops. The caller must have wired the events first; the server
    /// sends its first update as soon as the first request arrives.
    /// </summary>
    public void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) != 0)
            throw new InvalidOperationException("The session is already started.");

        // Pixel format and encodings are queued ahead of the first request, so the send loop
        // writes them first. Bgrx32 has 4 bytes per pixel, which ReadRawAsync assumes.
        Enqueue(ClientMessages.SetPixelFormat(PixelFormat.Bgrx32));
        Enqueue(ClientMessages.SetEncodings(SupportedEncodings));
        _idleSince = Stopwatch.GetTimestamp();
        // The first request is non-incremental, asking for the whole screen.
        Enqueue(ClientMessages.UpdateRequest(false, _screen));

        // Close cancels this token, which ends all three loops.
        var token = _cancellation.Token;
        _sendTask = Task.Run(() => SendLoopAsync(token));
        _decodeTask = Task.Run(() => DecodeLoopAsync(token));
        _receiveTask = Task.Run(() => ReceiveLoopAsync(token));
    }

    /// <summary>
    /// Input is only queued; the send loop writes it in the order it was queued.
    /// </summary>
    public void SendPointer(int x, int y, PointerButtons buttons)
        => Enqueue(ClientMessages.PointerEvent(x, y, buttons));

    public void SendKey(uint keysym, bool pressed)
        => Enqueue(ClientMessages.KeyEvent(keysym, pressed));

    /// <summary>The underlying transport's clipboard, when it offers one.</summary>
    public IRemoteClipboard? Clipboard => _transport as IRemoteClipboard;

    /// <summary>The underlying transport's power controls, when it offers them.</summary>
    public IRemotePower? Power => _transport as IRemotePower;

    public string? Notice => (_transport as ITransportDiagnostics)?.Notice;

    /// <summary>
    /// Copies the per-encoding totals under the lock and labels them with RfbEncodings.Describe.
    /// Tick counters become TimeSpans through GetElapsedTime from zero.
    /// </summary>
    public SessionStatistics GetStatistics()
    {
        Dictionary<string, long> byEncoding;
        lock (_bytesByEncoding)
        {
            byEncoding = _bytesByEncoding.ToDictionary(
                e => RfbEncodings.Describe(e.Key), e => e.Value);
        }

        var diagnostics = _transport as ITransportDiagnostics;
        return new SessionStatistics(
            _reader.BytesConsumed,
            Interlocked.Read(ref _updates),
            Stopwatch.GetElapsedTime(0, Interlocked.Read(ref _waitingTicks)),
            Stopwatch.GetElapsedTime(0, Interlocked.Read(ref _receivingTicks)),
            Stopwatch.GetElapsedTime(0, Interlocked.Read(ref _decodingTicks)),
            byEncoding,
            diagnostics?.Name,
            diagnostics?.DecryptionBytesPerSecond);
    }

    /// <summary>
    /// Close(null) does nothing if the session already closed. The ZRLE decoder is disposed only
    /// after the decode worker has ended, so no decode can run against it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Close(null);
        if (_cursorSource != null)
            _cursorSource.CursorChanged -= OnCursorChanged;
        await Task.WhenAll(_receiveTask, _sendTask, _decodeTask);
        _zrle.Dispose();
        _cancellation.Dispose();
    }

    /// <summary>
    /// TryWrite fails only after Close has completed the writer, so messages queued after closing
    /// are dropped.
    /// </summary>
    private void Enqueue(byte[] message) => _outgoing.Writer.TryWrite(message);

    private async Task SendLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var message in _outgoing.Reader.ReadAllAsync(cancellationToken))
            {
                // Any write or flush failure, including cancellation, reaches Close.
                await _stream.WriteAsync(message, cancellationToken);

                // Coalesce what is queued before paying for a flush.
                if (!_outgoing.Reader.TryPeek(out _))
                    await _stream.FlushAsync(cancellationToken);
            }
        }
        catch (Exception error)
        {
            Close(error);
        }
    }

    /// <summary>
    /// Decodes updates in arrival order, one at a time, on a single worker, so
    /// the framebuffer and the ZRLE decoder's state see them in wire order.
    /// </summary>
    private async Task DecodeLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The loop ends once Close completes the writer or cancels the token. An exception
            // from a decode action closes the session.
            await foreach (var action in _decodeQueue.Reader.ReadAllAsync(cancellationToken))
                action();
        }
        catch (Exception error)
        {
            Close(error);
        }
    }

    /// <summary>
    /// Waits for room rather than letting the receive loop run away from the
    /// decoder; the socket's own flow control holds the server back instead.
    /// </summary>
    private ValueTask QueueDecodeAsync(Action decode, CancellationToken cancellationToken)
        => _decodeQueue.Writer.WriteAsync(decode, cancellationToken);

    /// <summary>
    /// Every server message starts with a type byte. An unknown type cannot be skipped because its
    /// length is unknown, so it throws, and any exception ends the loop through Close.
    /// </summary>
    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                var type = await _reader.ReadByteAsync(cancellationToken);
                switch (type)
                {
                    case RfbServerMessages.FramebufferUpdate:
                        var arrived = Stopwatch.GetTimestamp();
                        // Waiting time runs from the end of the previous update, or from Start,
                        // until this update's type byte arrives.
                        Interlocked.Add(ref _waitingTicks, arrived - _idleSince);

                        var bounds = _screen;
                        // The next incremental request is queued before this update's body is
                        // read, so it is already waiting while the body is read and decoded.
                        Enqueue(ClientMessages.UpdateRequest(true, bounds));
                        await ReadUpdateAsync(cancellationToken);

                        // A DesktopSize rectangle in this update changed _screen, so a full
                        // non-incremental request for the new size follows.
                        if (_screen != bounds)
                            Enqueue(ClientMessages.UpdateRequest(false, _screen));

                        Interlocked.Add(ref _receivingTicks,
                            Stopwatch.GetTimestamp() - arrived);
                        Interlocked.Increment(ref _updates);

                        // Queued behind this update's decode actions, so the event fires on the
                        // decode worker after they have been applied.
                        await QueueDecodeAsync(
                            () => FramebufferChanged?.Invoke(this, EventArgs.Empty),
                            cancellationToken);

                        _idleSince = Stopwatch.GetTimestamp();
                        break;

                    case RfbServerMessages.SetColorMap:
                        // Skips the padding byte and the two-byte first color, then six bytes per
                        // entry; for example 256 colors skip 1536 bytes. The colors are not used.
                        await _reader.SkipAsync(3, cancellationToken);
                        var colors = await _reader.ReadUInt16Async(cancellationToken);
                        await _reader.SkipAsync(colors * 6, cancellationToken);
                        break;

                    case RfbServerMessages.Bell:
                        break;

                    case RfbServerMessages.ServerCutText:
                        await SkipCutTextAsync(cancellationToken);
                        break;

                    default:
                        throw new RfbProtocolException(
                            $"Unknown server message type {type}", ConnectReason.InvalidServerData);
                }
            }
        }
        catch (Exception error)
        {
            Close(error);
        }
    }

    /// <summary>
    /// Skips the padding byte and reads the rectangle count. Each rectangle has a 12-byte header
    /// followed by a body whose layout depends on its encoding.
    /// </summary>
    private async Task ReadUpdateAsync(CancellationToken cancellationToken)
    {
        await _reader.SkipAsync(1, cancellationToken);
        var rectangles = await _reader.ReadUInt16Async(cancellationToken);

        for (var r = 0; r < rectangles; r++)
        {
            var rectStart = _reader.BytesConsumed;
            var x = await _reader.ReadUInt16Async(cancellationToken);
            var y = await _reader.ReadUInt16Async(cancellationToken);
            var width = await _reader.ReadUInt16Async(cancellationToken);
            var height = await _reader.ReadUInt16Async(cancellationToken);
            var rect = new PixelRect(x, y, width, height);
            // Read as signed because pseudo-encodings such as Cursor and DesktopSize have negative
            // numbers.
            var encoding = await _reader.ReadInt32Async(cancellationToken);

            switch (encoding)
            {
                case RfbEncodings.Raw:
                    await ReadRawAsync(rect, cancellationToken);
                    break;

                case RfbEncodings.CopyRect:
                    await ReadCopyRectAsync(rect, cancellationToken);
                    break;

                case RfbEncodings.Zrle:
                    await ReadZrleAsync(rect, cancellationToken);
                    break;

                case RfbEncodings.Cursor:
                    await ReadCursorAsync(rect, cancellationToken);
                    break;

                case RfbEncodings.DesktopSize:
                    if (rect.Width is < 1 or > 16384 || rect.Height is < 1 or > 16384)
                    {
                        throw new RfbProtocolException(
                            $"Implausible desktop size {rect.Width}x{rect.Height}",
                            ConnectReason.InvalidServerData);
                    }
                    // Later rectangles in the same update are checked against the new size right
                    // away. The resize itself is queued to stay in order after earlier pixel
                    // actions.
                    _screen = new PixelRect(0, 0, rect.Width, rect.Height);
                    await QueueDecodeAsync(
                        () => { using (Framebuffer.SyncRoot.EnterScope()) Framebuffer.Resize(rect.Width, rect.Height); },
                        cancellationToken);
                    break;

                default:
                    throw new RfbProtocolException(
                        $"Server sent encoding {encoding}, which was not requested",
                        ConnectReason.InvalidServerData);
            }

            // The byte count includes the rectangle header, because rectStart is taken before the
            // header is read.
            lock (_bytesByEncoding) _bytesByEncoding[encoding] =
                _bytesByEncoding.GetValueOrDefault(encoding)
                + _reader.BytesConsumed - rectStart;
        }
    }

    /// <summary>
    /// Reads the rectangle in bands of about a megabyte, each into a pooled
    /// buffer that the decode worker copies into the framebuffer and returns,
    /// so a large update never needs one large allocation.
    /// </summary>
    private async Task ReadRawAsync(PixelRect rect, CancellationToken cancellationToken)
    {
        EnsureInside(rect, "Raw");
        if (rect.IsEmpty) return;

        var rowBytes = rect.Width * 4;
        // Math.Max keeps at least one row per band, even when a single row is over a megabyte.
        var rowsPerChunk = Math.Max(1, RawChunkBytes / rowBytes);

        for (var row = 0; row < rect.Height; row += rowsPerChunk)
        {
            var band = rect with
            {
                Y = rect.Y + row,
                Height = Math.Min(rowsPerChunk, rect.Height - row)
            };

            // Rent may return a larger array, so only the first band.Height * rowBytes bytes are
            // filled and copied.
            var buffer = ArrayPool<byte>.Shared.Rent(band.Height * rowBytes);
            await _reader.ReadExactlyAsync(buffer.AsMemory(0, band.Height * rowBytes), cancellationToken);

            // buffer and band are declared inside the loop body, so each queued closure captures
            // its own band.
            await QueueDecodeAsync(() =>
            {
                var started = Stopwatch.GetTimestamp();
                using (Framebuffer.SyncRoot.EnterScope())
                {
                    for (var row = 0; row < band.Height; row++)
                    {
                        buffer.AsSpan(row * rowBytes, rowBytes)
                              .CopyTo(Framebuffer.Row(band.X, band.Y + row, band.Width));
                    }
                    Framebuffer.MarkDirty(band);
                }
                CountDecoding(started);
                ArrayPool<byte>.Shared.Return(buffer);
            }, cancellationToken);
        }
    }

    private async Task ReadCopyRectAsync(PixelRect rect, CancellationToken cancellationToken)
    {
        var sourceX = await _reader.ReadUInt16Async(cancellationToken);
        var sourceY = await _reader.ReadUInt16Async(cancellationToken);

        EnsureInside(rect, "CopyRect");
        // The source area must also lie on the screen; it is checked at the destination's width
        // and height.
        EnsureInside(rect with { X = sourceX, Y = sourceY }, "CopyRect source");

        await QueueDecodeAsync(() =>
        {
            var started = Stopwatch.GetTimestamp();
            using (Framebuffer.SyncRoot.EnterScope())
                Framebuffer.CopyRect(sourceX, sourceY, rect);
            CountDecoding(started);
        }, cancellationToken);
    }

    /// <summary>
    /// ZRLE arrives as one length-prefixed block, which is read whole and
    /// decoded in a single step.
    /// </summary>
    private async Task ReadZrleAsync(PixelRect rect, CancellationToken cancellationToken)
    {
        EnsureInside(rect, "ZRLE");

        var length = await _reader.ReadUInt32Async(cancellationToken);
        // The length is bounded before renting, so a huge value cannot cause a large allocation;
        // it also keeps the int casts below in range.
        if (length > ZrleDecoder.MaxCompressedLength(rect))
        {
            throw new RfbProtocolException(
                $"Implausible ZRLE length {length} for {rect.Width}x{rect.Height}",
                ConnectReason.InvalidServerData);
        }

        var buffer = ArrayPool<byte>.Shared.Rent((int)length);
        await _reader.ReadExactlyAsync(buffer.AsMemory(0, (int)length), cancellationToken);

        await QueueDecodeAsync(() =>
        {
            var started = Stopwatch.GetTimestamp();
            try
            {
                // The ZRLE decoder keeps state from one rectangle to the next, which is why its
                // decodes must run one at a time in wire order.
                using (Framebuffer.SyncRoot.EnterScope())
                    _zrle.Decode(buffer.AsMemory(0, (int)length), Framebuffer, rect);
            }
            finally
            {
                // The buffer goes back to the pool even when decoding throws.
                ArrayPool<byte>.Shared.Return(buffer);
            }
            CountDecoding(started);
        }, cancellationToken);
    }

    private async Task ReadCursorAsync(PixelRect rect, CancellationToken cancellationToken)
    {
        // Caps the cursor at 1024 by 1024 before allocating its data.
        if (rect.Width > 1024 || rect.Height > 1024)
        {
            throw new RfbProtocolException(
                $"Implausible cursor size {rect.Width}x{rect.Height}", ConnectReason.InvalidServerData);
        }

        var data = new byte[CursorDecoder.DataLength(rect.Width, rect.Height)];
        await _reader.ReadExactlyAsync(data, cancellationToken);

        // Decoded on the receive loop rather than queued. CursorChanged is raised here only when
        // no transport source supplies cursor events.
        _rfbCursor = CursorDecoder.Decode(data, rect.Width, rect.Height, rect.X, rect.Y);
        if (_cursorSource == null)
            CursorChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Server clipboard text is read past and not used; a length above the cap
    /// is treated as a protocol error.
    /// </summary>
    private async Task SkipCutTextAsync(CancellationToken cancellationToken)
    {
        // Skips three padding bytes before the 32-bit length.
        await _reader.SkipAsync(3, cancellationToken);
        var length = await _reader.ReadUInt32Async(cancellationToken);
        if (length > MaxClipboardLength)
        {
            throw new RfbProtocolException(
                $"Implausible clipboard length {length}", ConnectReason.InvalidServerData);
        }
        await _reader.SkipAsync(length, cancellationToken);
    }

    /// <summary>
    /// Adds the time since started, in Stopwatch ticks, to the decode total.
    /// </summary>
    private void CountDecoding(long started)
        => Interlocked.Add(ref _decodingTicks, Stopwatch.GetTimestamp() - started);

    /// <summary>
    /// Checks against _screen, the receive loop's view of the size, rather than the framebuffer.
    /// That view may already reflect a resize that has not been applied yet.
    /// </summary>
    private void EnsureInside(PixelRect rect, string what)
    {
        if (rect.X < 0 || rect.Y < 0 || rect.Right > _screen.Width || rect.Bottom > _screen.Height)
        {
            throw new RfbProtocolException(
                $"{what} rectangle {rect.X},{rect.Y} {rect.Width}x{rect.Height} "
                + $"is outside the {_screen.Width}x{_screen.Height} screen",
                ConnectReason.InvalidServerData);
        }
    }

    /// <summary>
    /// Can run on any loop or on the disposing caller; the exchange lets only the first call
    /// through. Completing both channels ends their loops, and disposing the stream unblocks a
    /// pending read. Closed is raised exactly once.
    /// </summary>
    private void Close(Exception? error)
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;

        _cancellation.Cancel();
        _outgoing.Writer.TryComplete();
        _decodeQueue.Writer.TryComplete();
        _stream.Dispose();
        _transport?.Dispose();

        Closed?.Invoke(this, new SessionClosedEventArgs(Describe(error), Classify(error)));
    }

    /// <summary>
    /// A null error, or a cancellation, counts as a normal close with reason None.
    /// ArgumentException is treated like bad screen data.
    /// </summary>
    private static DisconnectReason Classify(Exception? error) => error switch
    {
        null or OperationCanceledException => DisconnectReason.None,
        RfbProtocolException or ArgumentException => DisconnectReason.InvalidScreenData,
        EndOfStreamException => DisconnectReason.RemoteClosed,
        IOException or SocketException or ObjectDisposedException => DisconnectReason.ConnectionLost,
        _ => DisconnectReason.Unexpected
    };

    /// <summary>
    /// Returns null for a normal close. The arm for IOException wrapping a SocketException must
    /// come before the general IOException arm, or the socket error code would never be shown.
    /// </summary>
    private static string Describe(Exception? error) => error switch
    {
        null or OperationCanceledException => null!,
        RfbProtocolException protocol => $"Protocol error: {protocol.Message}",
        EndOfStreamException => "The Mac closed the connection.",
        IOException { InnerException: SocketException socket } =>
            $"The connection was lost ({socket.SocketErrorCode}).",
        IOException or SocketException or ObjectDisposedException => $"The connection was lost: {error.Message}",
        ArgumentException => $"Protocol error: {error.Message}",
        _ => $"Unexpected error: {error.GetType().Name}: {error.Message}"
    };
}
