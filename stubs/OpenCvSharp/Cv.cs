// Stand-in for the OpenCvSharp 2 API: only the members that the program calls. The work is done by
// OpenCvSharp4 (namespace cv4::OpenCvSharp), which holds the native OpenCV library.
extern alias cv4;
using Cv4 = cv4::OpenCvSharp;

namespace OpenCvSharp
{
    /// <summary>Pixel depth of an <see cref="IplImage"/>.</summary>
    public enum BitDepth
    {
        U8 = 8,
        U16 = 16,
        F32 = 32,
    }

    /// <summary>Threshold operation of <see cref="Cv.Threshold"/>.</summary>
    public enum ThresholdType
    {
        /// <summary>dst = max where src &gt; threshold, else 0.</summary>
        Binary = 0,
    }

    /// <summary>Image size in pixels.</summary>
    public struct CvSize
    {
        public int Width;
        public int Height;

        public CvSize(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }

    /// <summary>Integer point.</summary>
    public struct CvPoint
    {
        public int X;
        public int Y;

        public CvPoint(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>The old C-style entry points that the program calls.</summary>
    public static class Cv
    {
        public static CvSize Size(int width, int height)
        {
            return new CvSize(width, height);
        }

        /// <summary>Allocates an image; its pixels are not cleared.</summary>
        public static IplImage CreateImage(CvSize size, BitDepth depth, int channels)
        {
            return new IplImage(new Cv4.Mat(size.Height, size.Width, IplImage.ToMatType(depth, channels)));
        }

        /// <summary>Copies src into dst, which must have the same size and depth.</summary>
        public static void Copy(IplImage src, IplImage dst)
        {
            src.Copy(dst);
        }

        /// <summary>
        /// Writes the image to a file whose format the extension names (32-bit images: TIFF).
        /// </summary>
        public static void SaveImage(string fileName, IplImage image)
        {
            if (!Cv4.Cv2.ImWrite(fileName, image.Mat))
            {
                throw new System.IO.IOException("The image could not be written: " + fileName);
            }
        }

        /// <summary>
        /// Thresholds src into dst. As in the C API, dst may have the depth of src or be 8-bit.
        /// </summary>
        public static double Threshold(IplImage src, IplImage dst, double threshold, double maxValue, ThresholdType type)
        {
            var cvType = (Cv4.ThresholdTypes)type;
            if (src.Mat.Type() == dst.Mat.Type())
            {
                return Cv4.Cv2.Threshold(src.Mat, dst.Mat, threshold, maxValue, cvType);
            }
            using (var thresholded = new Cv4.Mat())
            {
                double ret = Cv4.Cv2.Threshold(src.Mat, thresholded, threshold, maxValue, cvType);
                thresholded.ConvertTo(dst.Mat, dst.Mat.Type());
                return ret;
            }
        }
    }
}
