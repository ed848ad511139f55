using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Welbetor.LS.ICM.ImageLib.ImageProcessingLib.DPCCreatorLoader
{
    /// <summary>
    /// Makes DPC (differential phase contrast) images from 16-bit bright-field images: the
    /// difference of an image above and one below focus (or the slope through a Z stack), divided
    /// by the brightness, as a 32-bit float image; and turns it into a 16-bit image for display.
    /// Images are given as their first pixel and their stride in bytes.
    /// </summary>
    public static class DPCCreatorWrapper
    {
        /// <summary>
        /// dst (float) = alpha * (top - bottom) / (top + bottom + beta * 65535), the images first
        /// high-pass filtered with a box of radius filter (0: not filtered).
        /// </summary>
        public static void CreateDPCImage(IntPtr top, IntPtr bottom, IntPtr dst, int width, int height, int srcStride, int dstStride, int filter, float alpha, float beta)
        {
            float[] t = HighPass(ReadU16(top, width, height, srcStride), width, height, filter);
            float[] b = HighPass(ReadU16(bottom, width, height, srcStride), width, height, filter);
            var result = new float[width * height];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = alpha * (t[i] - b[i]) / (t[i] + b[i] + beta * 65535f);
            }
            WriteF32(dst, result, width, height, dstStride);
        }

        /// <summary>
        /// dst (float) = alpha * the mean difference of the images zStep slices apart (upper minus
        /// lower), divided by normalizeEnergy + beta * 65535, or, when normalizeEnergy is 0, by the
        /// mean brightness of the gridSize square block the pixel lies in.
        /// </summary>
        public static void CreateDPCImage(IntPtr[] images, IntPtr dst, int width, int height, int srcStride, int dstStride, int filter, float alpha, float beta, decimal normalizeEnergy, int gridSize, int zStep)
        {
            var stack = images.Select(image => HighPass(ReadU16(image, width, height, srcStride), width, height, filter)).ToList();
            int step = Math.Max(1, zStep);
            var slope = new float[width * height];
            var mean = new float[width * height];
            int pairs = Math.Max(1, stack.Count - step);
            for (int i = 0; i < width * height; i++)
            {
                float sum = 0;
                for (int z = 0; z + step < stack.Count; z++)
                {
                    sum += stack[z][i] - stack[z + step][i];
                }
                slope[i] = sum / pairs;
                mean[i] = stack.Average(image => image[i]);
            }

            float[] norm = normalizeEnergy > 0 ? Enumerable.Repeat((float)normalizeEnergy, width * height).ToArray() : BlockMean(mean, width, height, Math.Max(1, gridSize));
            var result = new float[width * height];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = alpha * slope[i] / (norm[i] + beta * 65535f);
            }
            WriteF32(dst, result, width, height, dstStride);
        }

        /// <summary>
        /// dst (16 bit) = 32768 + src / contrastAbsValue * 32767 * scale, so that
        /// ±contrastAbsValue reaches the ends of the range (clipped beyond).
        /// </summary>
        public static void ConvertImageFolatToUshort(IntPtr src, IntPtr dst, int width, int height, int srcStride, int dstStride, float contrastAbsValue, float scale)
        {
            float[] values = ReadF32(src, width, height, srcStride);
            var row = new short[width];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    double v = 32768.0 + values[y * width + x] / contrastAbsValue * 32767.0 * scale;
                    row[x] = unchecked((short)(ushort)Math.Max(0, Math.Min(65535, Math.Round(v))));
                }
                Marshal.Copy(row, 0, IntPtr.Add(dst, y * dstStride), width);
            }
        }

        /// <summary>
        /// The contrast that shows a DPC image well: three standard deviations of its values.
        /// mean and deviation receive the mean and the standard deviation of the values.
        /// </summary>
        public static float GetDefaultContrastAbsValue(IntPtr src, int width, int height, int stride, ref double mean, ref double deviation)
        {
            float[] values = ReadF32(src, width, height, stride);
            double m = values.Average(v => (double)v);
            mean = m;
            deviation = Math.Sqrt(values.Average(v => (v - m) * (v - m)));
            return (float)(3 * deviation);
        }

        /// <summary>
        /// The brightness to divide a Z stack's slope by: the mean of a 16-bit image.
        /// </summary>
        public static ushort CalcNormaizeEnergy(IntPtr src, int width, int height, int stride)
        {
            return (ushort)Math.Round(ReadU16(src, width, height, stride).Average(v => (double)v));
        }

        private static float[] ReadU16(IntPtr src, int width, int height, int stride)
        {
            var result = new float[width * height];
            var row = new short[width];
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(IntPtr.Add(src, y * stride), row, 0, width);
                for (int x = 0; x < width; x++)
                {
                    result[y * width + x] = (ushort)row[x];
                }
            }
            return result;
        }

        private static float[] ReadF32(IntPtr src, int width, int height, int stride)
        {
            var result = new float[width * height];
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(IntPtr.Add(src, y * stride), result, y * width, width);
            }
            return result;
        }

        private static void WriteF32(IntPtr dst, float[] values, int width, int height, int stride)
        {
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(values, y * width, IntPtr.Add(dst, y * stride), width);
            }
        }

        /// <summary>
        /// The image less its mean over the (2 radius + 1) square around each pixel, plus the
        /// image's overall mean (so the brightness stays positive); radius 0 leaves it as it is.
        /// </summary>
        private static float[] HighPass(float[] image, int width, int height, int radius)
        {
            if (radius <= 0)
            {
                return image;
            }
            var integral = new double[(width + 1) * (height + 1)];
            for (int y = 0; y < height; y++)
            {
                double rowSum = 0;
                for (int x = 0; x < width; x++)
                {
                    rowSum += image[y * width + x];
                    integral[(y + 1) * (width + 1) + x + 1] = integral[y * (width + 1) + x + 1] + rowSum;
                }
            }
            double overall = integral[integral.Length - 1] / image.Length;
            var result = new float[image.Length];
            for (int y = 0; y < height; y++)
            {
                int y0 = Math.Max(0, y - radius), y1 = Math.Min(height, y + radius + 1);
                for (int x = 0; x < width; x++)
                {
                    int x0 = Math.Max(0, x - radius), x1 = Math.Min(width, x + radius + 1);
                    double sum = integral[y1 * (width + 1) + x1] - integral[y0 * (width + 1) + x1] - integral[y1 * (width + 1) + x0] + integral[y0 * (width + 1) + x0];
                    result[y * width + x] = (float)(image[y * width + x] - sum / ((y1 - y0) * (x1 - x0)) + overall);
                }
            }
            return result;
        }

        private static float[] BlockMean(float[] image, int width, int height, int block)
        {
            var result = new float[image.Length];
            for (int by = 0; by < height; by += block)
            {
                for (int bx = 0; bx < width; bx += block)
                {
                    int y1 = Math.Min(height, by + block), x1 = Math.Min(width, bx + block);
                    double sum = 0;
                    for (int y = by; y < y1; y++)
                    {
                        for (int x = bx; x < x1; x++)
                        {
                            sum += image[y * width + x];
                        }
                    }
                    float mean = (float)(sum / ((y1 - by) * (x1 - bx)));
                    for (int y = by; y < y1; y++)
                    {
                        for (int x = bx; x < x1; x++)
                        {
                            result[y * width + x] = mean;
                        }
                    }
                }
            }
            return result;
        }
    }
}
