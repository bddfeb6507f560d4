/*
 * A D3DImage that, once BeginRenderingScene hooks WPF's per-frame Rendering event, fetches the
 * engine's current Direct3D 9 surface each frame and marks all of it dirty. Frames are skipped
 * while the front buffer is unavailable or the engine has no surface.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace FXCoreNET
{
    // Shows the engine's Direct3D surface of the source or of the processed frame.
    public class FXD3DImage : D3DImage
    {
        FXEngine engine;
        bool isSource;

        internal FXD3DImage(FXEngine engine, bool isSource)
        {
            this.engine = engine;
            this.isSource = isSource;
        }

        public void BeginRenderingScene()
        {
            CompositionTarget.Rendering += OnRendering;
        }

        unsafe void OnRendering(object sender, EventArgs e)
        {
            IntPtr surface = engine._getInternalObject()->GetSurface(isSource);
            if (!IsFrontBufferAvailable || surface == IntPtr.Zero) return;
            Lock();
            SetBackBuffer(D3DResourceType.IDirect3DSurface9, surface);
            AddDirtyRect(new Int32Rect(0, 0, PixelWidth, PixelHeight));
            Unlock();
        }

        protected override Freezable CreateInstanceCore()
        {
            // Clones keep the engine and source flag, so they draw the same surface.
            return new FXD3DImage(engine, isSource);
        }
    }
}
