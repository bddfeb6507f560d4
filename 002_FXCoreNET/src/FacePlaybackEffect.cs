/*
 * Face playback effect wrapper. PinningData gives where the face lands as a centre point and a
 * height, and Pinning converts between that and the effect's Scale, Dx and Dy against the original
 * face rectangle.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace FXCoreNET
{
    // Where the face is pasted: its centre (X, Y) and its height.
    public struct PinningData
    {
        public double Height;
        public double X;
        public double Y;

        public PinningData(double height, double x, double y)
        {
            Height = height;
            X = x;
            Y = y;
        }
    }

    public partial class FacePlaybackEffect
    {
        internal unsafe FacePlaybackEffect(UnmanagedFacePlaybackEffect* pEffect) : base((IFXEffect*)pEffect)
        {
            ScaleTime = 1;
        }

        // Read from and written to the current face's paste transform.
        public PinningData Pinning
        {
            get
            {
                RectangleF r = GetPasteFaceRect();
                return new PinningData(r.Height, r.X + r.Width * 0.5, r.Y + r.Height * 0.5);
            }
            set
            {
                RectangleF r = GetOriginalFaceRect();
                // Take an original face 100 high centred at (60, 80) and a target 200 high at
                // (300, 200): Scale is 2, Dx is 300 - 120 = 180 and Dy is 200 - 160 = 40.
                Scale = value.Height / r.Height;
                Dx = value.X - (r.X + r.Width * 0.5) * Scale;
                Dy = value.Y - (r.Y + r.Height * 0.5) * Scale;
            }
        }

        public static void LoadTemplateMask(string file)
        {
            FXCore.LoadTemplateMask(file);
        }

        static unsafe void SetSourceImage(UnmanagedFacePlaybackEffect* pEffect, Bitmap src)
        {
            // Pixels are read as 24-bit RGB and unlocked right after the native call returns.
            BitmapData data = src.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            pEffect->SetSourceImage(data.Scan0, data.Width, data.Height, data.Stride);
            src.UnlockBits(data);
        }
    }
}
