// Stand-in for the OpenCvSharp 2 IplImage: a single OpenCvSharp4 Mat that owns the pixels.
extern alias cv4;
using System;
using Cv4 = cv4::OpenCvSharp;

namespace OpenCvSharp
{
    /// <summary>Image with row stride <see cref="WidthStep"/> and raw pixel access.</summary>
    public unsafe class IplImage : IDisposable
    {
        internal IplImage(Cv4.Mat mat)
        {
            Mat = mat;
        }

        internal Cv4.Mat Mat { get; private set; }

        public int Width => Mat.Cols;

        public int Height => Mat.Rows;

        /// <summary>Bytes from one row to the next.</summary>
        public int WidthStep => (int)Mat.Step();

        /// <summary>First byte of the pixel data.</summary>
        public byte* ImageDataPtr => (byte*)Mat.Data;

        public void SetZero()
        {
            Mat.SetTo(Cv4.Scalar.All(0));
        }

        public IplImage Clone()
        {
            return new IplImage(Mat.Clone());
        }

        /// <summary>Copies the pixels into dst, which keeps its own buffer.</summary>
        public void Copy(IplImage dst)
        {
            if (dst.Width != Width || dst.Height != Height || dst.Mat.Type() != Mat.Type())
            {
                throw new ArgumentException("Image size or depth differs.", nameof(dst));
            }
            Mat.CopyTo(dst.Mat);
        }

        public void Dispose()
        {
            Mat?.Dispose();
            Mat = null;
        }

        internal static Cv4.MatType ToMatType(BitDepth depth, int channels)
        {
            switch (depth)
            {
                case BitDepth.U8: return Cv4.MatType.CV_8UC(channels);
                case BitDepth.U16: return Cv4.MatType.CV_16UC(channels);
                case BitDepth.F32: return Cv4.MatType.CV_32FC(channels);
                default: throw new ArgumentException("Unsupported depth.", nameof(depth));
            }
        }
    }
}
