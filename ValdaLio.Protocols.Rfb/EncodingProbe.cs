/*
 * For each candidate encoding in turn, opens a fresh connection, runs NegotiateAsync,
 * AuthenticateAppleAsync and InitializeAsync in that order, then offers the server only that
 * candidate plus Raw and asks for a full update of at most a 256 by 256 corner. It then reads
 * server messages until one shows whether the candidate was used, and the result is Supported,
 * NotSupported or NoAnswer. The only shared state is the fixed per-candidate timeout. Summarize
 * turns the collected results into one grouped line per support level.
 */
using ValdaLio.Core;

namespace ValdaLio.Protocols.Rfb;

/// <summary>
/// Tests, one at a time, which encodings the peer will actually send.
/// </summary>
public static class EncodingProbe
{
    /// <summary>
    /// The encodings that are actually asked about, in the order they are wanted in.
    /// </summary>
    public static IReadOnlyList<int> Candidates { get; } =
    [
        RfbEncodings.Zrle,
        RfbEncodings.Tight,
        RfbEncodings.TightPng,
        RfbEncodings.Zywrle,
        RfbEncodings.Trle,
        RfbEncodings.Zlib,
        RfbEncodings.ZlibHex,
        RfbEncodings.Hextile,
        RfbEncodings.Rre,
        RfbEncodings.CoRre,
        RfbEncodings.Jpeg,
        RfbEncodings.Jrle,
        RfbEncodings.OpenH264,
        1000,
        1001,
        1002,
        1011,
        RfbEncodings.ExtendedDesktopSize,
        RfbEncodings.ContinuousUpdates,
        RfbEncodings.Fence,
        RfbEncodings.ExtendedClipboard,
        RfbEncodings.QemuExtendedKeyEvent,
    ];

    /// <summary>
    /// Covers one whole candidate, from opening the stream to the deciding message, not each read.
    /// </summary>
    static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Tests each candidate encoding in turn, opening a fresh connection for each.
    /// </summary>
    public static async Task<IReadOnlyList<EncodingProbeResult>> ProbeAsync(
        Func<CancellationToken, Task<Stream>> openStream,
        Credentials credentials,
        IProgress<EncodingProbeResult>? progress,
        CancellationToken cancellationToken,
        IReadOnlyList<int>? candidates = null)
    {
        var results = new List<EncodingProbeResult>();
        // A null list falls back to Candidates and an empty list yields no results; candidates run
        // one after another, so only one connection is open at a time.
        foreach (var encoding in candidates ?? Candidates)
        {
            var result = await ProbeOneAsync(encoding, openStream, credentials, cancellationToken);
            results.Add(result);
            // Reported as each candidate finishes, so callers see partial progress during a long
            // run.
            progress?.Report(result);
        }
        return results;
    }

    /// <summary>
    /// The grouped log line for a set of results.
    /// </summary>
    public static string Summarize(IEnumerable<EncodingProbeResult> results)
    {
        var lines = new List<string>();
        // Only support levels that occur get a line, ordered by the enum value, so empty input
        // gives an empty string.
        foreach (var group in results.GroupBy(r => r.Support).OrderBy(g => g.Key))
        {
            // Any value other than Supported or NotSupported is labelled "No answer".
            var label = group.Key switch
            {
                EncodingSupport.Supported => "Supported",
                EncodingSupport.NotSupported => "Not supported",
                _ => "No answer",
            };
            // For example, two supported results named A and B, with B carrying detail d, give
            // "Supported: A, B (d)".
            lines.Add(label + ": " + string.Join(", ", group.Select(
                r => r.Detail is null ? r.Name : $"{r.Name} ({r.Detail})")));
        }
        return string.Join('\n', lines);
    }

    static async Task<EncodingProbeResult> ProbeOneAsync(
        int encoding,
        Func<CancellationToken, Task<Stream>> openStream,
        Credentials credentials,
        CancellationToken cancellationToken)
    {
        // Linked, so either the caller's cancellation or this candidate's timeout stops every
        // await below.
        using var connectionCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        connectionCts.CancelAfter(ProbeTimeout);
        var token = connectionCts.Token;

        // Declared outside the try so finally can dispose it; it stays null if openStream itself
        // fails.
        Stream? stream = null;
        try
        {
            stream = await openStream(token);
            var connection = new RfbConnection(stream);
            await connection.NegotiateAsync(token);
            var outcome = await connection.AuthenticateAppleAsync(credentials, token);
            // A failed login teaches nothing about the encoding, so it counts as NoAnswer rather
            // than NotSupported.
            if (!outcome.IsSuccess)
                return new EncodingProbeResult(encoding, EncodingSupport.NoAnswer, $"login failed: {outcome}");

            var init = await connection.InitializeAsync(token);

            // A small corner of the screen, with only the candidate and Raw on offer.
            var probe = new PixelRect(0, 0, Math.Min(init.Width, 256), Math.Min(init.Height, 256));
            // The Raw skip below assumes four bytes per pixel, so the format is set before any
            // update is requested.
            await stream.WriteAsync(ClientMessages.SetPixelFormat(PixelFormat.Bgrx32), token);
            // Raw is offered as a fallback so a server without the candidate still answers with
            // something.
            await stream.WriteAsync(ClientMessages.SetEncodings([encoding, RfbEncodings.Raw]), token);
            // Non-incremental, so the server must send the area now rather than wait for a change.
            await stream.WriteAsync(ClientMessages.UpdateRequest(incremental: false, probe), token);
            await stream.FlushAsync(token);

            // Reads directly from the same stream the requests were written to.
            var reader = new RfbReader(stream);

            while (true)
            {
                var type = await reader.ReadByteAsync(token);
                switch (type)
                {
                    case RfbServerMessages.Bell:
                        continue;

                    // Bell needs no skipping, because it has no bytes after its type byte.
                    case RfbServerMessages.FramebufferUpdate:
                        // One padding byte precedes the rectangle count.
                        await reader.SkipAsync(1, token);
                        var rectangles = await reader.ReadUInt16Async(token);

                        // An update with nothing in it: ask again.
                        if (rectangles == 0)
                        {
                            // The timeout bounds how many empty updates are tolerated.
                            await stream.WriteAsync(ClientMessages.UpdateRequest(incremental: false, probe), token);
                            continue;
                        }

                        for (var i = 0; i < rectangles; i++)
                        {
                            await reader.SkipAsync(4, token); // x, y
                            var width = await reader.ReadUInt16Async(token);
                            var height = await reader.ReadUInt16Async(token);
                            var rectangleEncoding = await reader.ReadInt32Async(token);

                            // The first rectangle in the candidate's encoding decides; the rest of
                            // the update is left unread because the stream is disposed.
                            if (rectangleEncoding == encoding)
                                return new EncodingProbeResult(encoding, EncodingSupport.Supported);

                            switch (rectangleEncoding)
                            {
                                // Raw, four bytes per pixel.
                                case RfbEncodings.Raw:
                                    // Multiplied as long because 65535 × 65535 × 4 overflows int;
                                    // a 256 by 256 rectangle skips 262144 bytes.
                                    await reader.SkipAsync((long)width * height * 4, token);
                                    break;

                                case RfbEncodings.Cursor:
                                    await reader.SkipAsync(CursorDecoder.DataLength(width, height), token);
                                    break;

                                // ExtendedDesktopSize: screen count, padding, sixteen bytes per screen.
                                case RfbEncodings.ExtendedDesktopSize:
                                    var screens = await reader.ReadByteAsync(token);
                                    // Two screens, for example, skip 3 + 32 = 35 bytes.
                                    await reader.SkipAsync(3 + 16 * screens, token);
                                    break;

                                // No payload.
                                case RfbEncodings.DesktopSize:
                                case RfbEncodings.QemuExtendedKeyEvent:
                                    break;

                                default:
                                    // The server picked some other encoding whose length is
                                    // unknown here, so parsing cannot continue.
                                    return new EncodingProbeResult(
                                        encoding,
                                        EncodingSupport.NotSupported,
                                        "answered with " + RfbEncodings.Describe(rectangleEncoding));
                            }
                        }

                        // Every rectangle was a known non-candidate kind, such as plain Raw, so
                        // the server ignored the candidate.
                        return new EncodingProbeResult(encoding, EncodingSupport.NotSupported);

                    case RfbServerMessages.SetColorMap:
                        // One padding byte and a two-byte first colour index precede the count.
                        await reader.SkipAsync(3, token);
                        // Each colour entry is six bytes, so 16 entries skip 96 bytes.
                        await reader.SkipAsync(await reader.ReadUInt16Async(token) * 6, token);
                        continue;

                    // ServerCutText; a negative length marks the extended clipboard format.
                    case RfbServerMessages.ServerCutText:
                        await reader.SkipAsync(3, token);
                        var length = await reader.ReadInt32Async(token);
                        // A negative length counts only when the extended clipboard is the
                        // candidate; otherwise the text is skipped.
                        if (length < 0 && encoding == RfbEncodings.ExtendedClipboard)
                            return new EncodingProbeResult(encoding, EncodingSupport.Supported);
                        // Cast to long before Math.Abs, since Math.Abs(int.MinValue) overflows; a
                        // length of -12 skips 12 bytes.
                        await reader.SkipAsync(Math.Abs((long)length), token);
                        continue;

                    // These type bytes count only for their matching candidate; for any other
                    // candidate they fall to the default case.
                    case 150 when encoding == RfbEncodings.ContinuousUpdates:
                    case 248 when encoding == RfbEncodings.Fence:
                        return new EncodingProbeResult(encoding, EncodingSupport.Supported);

                    default:
                        // An unknown message type leaves the rest of the stream unparseable, so
                        // the probe stops.
                        return new EncodingProbeResult(encoding, EncodingSupport.NoAnswer, $"unexpected message {type}");
                }
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // When the caller's token is not cancelled, the cancellation came from the
            // per-candidate timeout; a caller cancellation is not caught by either handler and
            // ends the whole ProbeAsync run.
            return new EncodingProbeResult(encoding, EncodingSupport.NoAnswer, "timed out");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other failure, in connecting, logging in or reading, is recorded with its
            // message, and probing goes on with the next candidate.
            return new EncodingProbeResult(encoding, EncodingSupport.NoAnswer, ex.Message);
        }
        finally
        {
            // On every path out, so no candidate's connection is left open while the next one is opened.
            if (stream is not null)
                await stream.DisposeAsync();
        }
    }
}
