using System.Windows;
using System.Windows.Interop;
using ValdaLio.Client;
using ValdaLio.Core;
using ValdaLio.Platform.Windows;

namespace ValdaLio.App;

/// <summary>
/// Shows a renderer-owned Direct3D surface through WPF's DirectX interop.
///
/// The <see cref="D3DImage"/> is exclusively owned by the user interface thread. The presenter keeps its own
/// retain on the surface it shows, because a newer decoded frame may arrive before the older one is replaced.
/// </summary>
public sealed class GpuVideoPresenter : IDisposable
{
    /// <summary>The surface currently displayed by WPF. Only the UI thread touches it.</summary>
    private D3DVideoSurface? _displayed;

    /// <summary>The WPF image source the surfaces are presented through.</summary>
    public D3DImage Image { get; } = new();

    /// <summary>
    /// Attempts a non-blocking present from the UI thread.
    ///
    /// <paramref name="surface"/> is the owning reference supplied by its producer. The presenter retains its
    /// own reference while it is displayed. It returns false when the image has no front buffer or is already
    /// locked, so the caller may keep its frame and present again on a later redraw.
    /// </summary>
    public bool TryPresent(D3DVideoSurface surface)
    {
        if (!Image.IsFrontBufferAvailable) return false;
        // A zero timeout returns at once instead of blocking the UI thread while the image is
        // already locked.
        bool locked = Image.TryLock(new Duration(TimeSpan.Zero));
        D3DVideoSurface? presentable = null;
        try
        {
            if (!locked) return false;

            // Keep the render target alive while WPF shows it, even if the decoder has already advanced.
            presentable = (D3DVideoSurface)surface.Retain();
            // The dirty rect covers the whole surface, so each present repaints in full. For
            // example, 1920x1080 gives Int32Rect(0, 0, 1920, 1080).
            Image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, surface.SurfacePointer);
            Image.AddDirtyRect(new Int32Rect(0, 0, surface.Width, surface.Height));

            // Swap in the new surface and release the one shown before.
            D3DVideoSurface? previous = _displayed;
            _displayed = presentable;
            // Ownership now belongs to _displayed. Clearing the local means the finally block
            // disposes the retain only if SetBackBuffer or AddDirtyRect threw.
            presentable = null;
            // The old surface is released only after the image points at the new one.
            previous?.Dispose();
            return true;
        }
        finally
        {
            presentable?.Dispose();
            // Unlock pairs only with a successful TryLock.
            if (locked) Image.Unlock();
        }
    }

    /// <summary>Releases WPF's back buffer and this presenter's displayed surface. Call on the UI thread.</summary>
    public void Dispose()
    {
        // This lock blocks, unlike TryPresent, because WPF must drop the back buffer before the
        // surface behind it is released below.
        Image.Lock();
        try { Image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, 0); }
        finally { Image.Unlock(); }
        _displayed?.Dispose();
        _displayed = null;
    }
}
