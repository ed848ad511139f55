/*
 * Implements the per-slice filters and binary combinations of ImageProcessor on top of MapSlices.
 * MapSlices copies each Z slice of an F32 OcvImageData into a packed row-major float buffer, hands
 * it with width and height to a callback, and writes the returned array into the matching slice of
 * a new image. BackgroundSubtraction builds a square minimum filter from two passes of
 * MinFilter1D, and GaussianFilter applies a normalized separable kernel. And and Or compare two
 * images of equal size through Combine. The shared stop flag is checked before each slice.
 */
using System;
using System.Linq;

namespace Welbetor.LS.ICM.Analysis.ImageProcessing
{
    /// <summary>
    /// 画像の補正・フィルタ(バックグラウンド除去、ガウシアン)と、2値画像の合成(And、Or)。
    /// どれもZスライスごとに処理し、32bit浮動小数点の新しい画像を返す。
    /// </summary>
    public partial class ImageProcessor
    {
        /// <summary>
        /// 半径radius[pixel]内の最小値をバックグラウンドとして、画素値から引いた画像を返す
        /// </summary>
        public IImageData BackgroundSubtraction(IImageData src, int radius)
        {
            return MapSlices(src, (plane, width, height) =>
            {
                var background = new float[plane.Length];
                // One index queue, long enough for the longest row or column, is reused by every
                // MinFilter1D call.
                var queue = new int[Math.Max(width, height)];
                for (int y = 0; y < height; y++)
                {
                    // Row pass: each pixel gets the minimum of the pixels within radius to its
                    // left and right.
                    MinFilter1D(plane, background, y * width, 1, width, radius, queue);
                }
                // The column pass must read the row minima untouched while it writes background,
                // so it works from a copy. Reading and writing one array would feed
                // already-written results back into later windows.
                var columns = (float[])background.Clone();
                for (int x = 0; x < width; x++)
                {
                    // Column pass with stride width, turning the row minima into the minimum over
                    // a (2*radius+1) square clipped at the edges.
                    MinFilter1D(columns, background, x, width, height, radius, queue);
                }
                for (int i = 0; i < plane.Length; i++)
                {
                    // The window always contains the pixel itself, so the difference is never
                    // negative; with radius 0 every pixel becomes 0.
                    background[i] = plane[i] - background[i];
                }
                return background;
            });
        }

        /// <summary>
        /// 標準偏差sigma[pixel]のガウシアンで平滑化した画像を返す(端の外は端の画素値とみなす)
        /// </summary>
        public IImageData GaussianFilter(IImageData src, double sigma)
        {
            // The kernel reaches three sigma each way, e.g. sigma 1.2 gives radius 4 and 9 taps.
            int radius = (int)Math.Ceiling(3 * sigma);
            var kernel = new float[2 * radius + 1];
            for (int i = -radius; i <= radius; i++)
            {
                kernel[i + radius] = (float)Math.Exp(-i * i / (2 * sigma * sigma));
            }
            // Dividing by the sum of the taps makes the weights add up to 1, so a flat image stays
            // unchanged.
            float total = kernel.Sum();
            return MapSlices(src, (plane, width, height) =>
            {
                var rows = new float[plane.Length];
                var result = new float[plane.Length];
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        float sum = 0;
                        for (int i = -radius; i <= radius; i++)
                        {
                            // Horizontal pass; positions outside the row are clamped to the first
                            // or last column.
                            sum += kernel[i + radius] * plane[y * width + Math.Min(width - 1, Math.Max(0, x + i))];
                        }
                        rows[y * width + x] = sum / total;
                    }
                }
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        float sum = 0;
                        for (int i = -radius; i <= radius; i++)
                        {
                            // Vertical pass over the row-smoothed values, clamping to the first or
                            // last row.
                            sum += kernel[i + radius] * rows[Math.Min(height - 1, Math.Max(0, y + i)) * width + x];
                        }
                        result[y * width + x] = sum / total;
                    }
                }
                return result;
            });
        }

        /// <summary>
        /// 両方の画像で0でない画素を255、それ以外を0にした画像を返す
        /// </summary>
        public IImageData And(IImageData src1, IImageData src2)
        {
            return Combine(src1, src2, (a, b) => a != 0 && b != 0);
        }

        /// <summary>
        /// どちらかの画像で0でない画素を255、それ以外を0にした画像を返す
        /// </summary>
        public IImageData Or(IImageData src1, IImageData src2)
        {
            return Combine(src1, src2, (a, b) => a != 0 || b != 0);
        }

        private IImageData Combine(IImageData src1, IImageData src2, Func<float, float, bool> isObject)
        {
            // A null src1 makes the width comparison unequal, so it also throws here.
            if (src2 == null || src1?.Width != src2.Width || src1.Height != src2.Height || src1.NumImages != src2.NumImages)
            {
                throw new ArgumentException("Invalid Parameter (image size differs)", nameof(src2));
            }
            // src2 is read in full up front, laid out slice by slice like the planes of src1.
            float[] other = GetVoxelValues(src2);
            // The slice counter relies on MapSlices calling the callback exactly once per slice,
            // in Z order.
            int z = 0;
            return MapSlices(src1, (plane, width, height) =>
            {
                int offset = z++ * plane.Length;
                var result = new float[plane.Length];
                for (int i = 0; i < plane.Length; i++)
                {
                    result[i] = isObject(plane[i], other[offset + i]) ? 255f : 0f;
                }
                return result;
            });
        }

        /// <summary>
        /// スライスごとに、画素値(行、列の順)をprocessで変えた画像を作る
        /// </summary>
        private unsafe IImageData MapSlices(IImageData src, Func<float[], int, int, float[]> process)
        {
            if (src == null || src.Type != ImageType.F32)
            {
                throw new ArgumentException("Invalid Parameter", nameof(src));
            }
            // The cast throws for any IImageData that is not an OcvImageData.
            var source = (OcvImageData)src;
            var dst = new OcvImageData(ImageType.F32, src.Width, src.Height, src.NumImages);
            // One buffer is reused for every slice, so a callback must return its own array rather
            // than the buffer it was given.
            var plane = new float[src.Width * src.Height];
            for (int z = 0; z < src.NumImages; z++)
            {
                AbortIfStopping();
                for (int y = 0; y < src.Height; y++)
                {
                    // Rows may be padded, so each row starts WidthStep bytes after the previous
                    // one rather than width floats after it.
                    float* line = (float*)(source.OImage[z].ImageDataPtr + y * source.OImage[z].WidthStep);
                    for (int x = 0; x < src.Width; x++)
                    {
                        plane[y * src.Width + x] = line[x];
                    }
                }
                float[] result = process(plane, src.Width, src.Height);
                for (int y = 0; y < src.Height; y++)
                {
                    float* line = (float*)(dst.OImage[z].ImageDataPtr + y * dst.OImage[z].WidthStep);
                    for (int x = 0; x < src.Width; x++)
                    {
                        line[x] = result[y * src.Width + x];
                    }
                }
            }
            return dst;
        }

        /// <summary>
        /// offsetからstride置きのcount画素の列で、前後radius画素内の最小値をdstに書く
        /// </summary>
        private static void MinFilter1D(float[] src, float[] dst, int offset, int stride, int count, int radius, int[] queue)
        {
            // Sliding-window minimum in linear time: queue[head..tail) holds positions whose
            // values rise from head to tail, so the head always holds the window minimum.
            int head = 0, tail = 0, next = 0;
            for (int x = 0; x < count; x++)
            {
                // Admits every position up to x+radius, first dropping tail entries that are not
                // smaller, since those can never be the minimum again.
                for (; next <= Math.Min(count - 1, x + radius); next++)
                {
                    float value = src[offset + next * stride];
                    while (tail > head && src[offset + queue[tail - 1] * stride] >= value)
                    {
                        tail--;
                    }
                    queue[tail++] = next;
                }
                // Discards head positions that have fallen behind x-radius.
                while (queue[head] < x - radius)
                {
                    head++;
                }
                // Trace for values 5, 3, 4 with radius 1: at x=0, 5 is admitted, then 3 drops it,
                // and 3 is written. At x=1, 4 is admitted and 3 is still written. At x=2, 3 is
                // written again.
                dst[offset + x * stride] = src[offset + queue[head] * stride];
            }
        }
    }
}
