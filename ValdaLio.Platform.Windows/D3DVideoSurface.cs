using System.Runtime.InteropServices;
using ValdaLio.Core;

namespace ValdaLio.Platform.Windows;

/// <summary>
/// One ownership token for a Direct3D surface (an IDirect3DSurface9 pointer). All tokens made by
/// <see cref="Retain"/> share one COM reference, released when the last of them is disposed.
/// </summary>
public sealed class D3DVideoSurface : IVideoSurface
{
    private readonly Shared _shared;
    private int _disposed;

    /// <summary>Takes over one COM reference the caller holds on <paramref name="surfacePointer"/>.</summary>
    public D3DVideoSurface(nint surfacePointer, int width, int height)
        : this(new Shared(surfacePointer), width, height)
    {
    }

    private D3DVideoSurface(Shared shared, int width, int height)
    {
        _shared = shared;
        Width = width;
        Height = height;
    }

    public nint SurfacePointer => _shared.Pointer;

    public int Width { get; }

    public int Height { get; }

    public IVideoSurface Retain()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        Interlocked.Increment(ref _shared.Owners);
        return new D3DVideoSurface(_shared, Width, Height);
    }

    /// <summary>Ends this token; a second Dispose of the same token does nothing.</summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0 && Interlocked.Decrement(ref _shared.Owners) == 0)
        {
            Marshal.Release(_shared.Pointer);
        }
    }

    private sealed class Shared(nint pointer)
    {
        public readonly nint Pointer = pointer;
        public int Owners = 1;
    }
}
