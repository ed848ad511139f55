using System;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// The colour look-up tables and the screen blending of several channels that
    /// ScreenImageManagerPF draws with. A LUT has one entry of byteDepth floats (the output bytes
    /// in output order) per raw value of the image's bit depth, in unmanaged memory that the
    /// caller frees.
    /// </summary>
    public partial class ScreenImageManagerPF
    {
        private unsafe static ImageInfo AllocateFloats(int length)
        {
            IntPtr pointer = Marshal.AllocHGlobal(length * sizeof(float));
            return new ImageInfo { IntPtr = pointer, Pointer = (float*)pointer, Length = length };
        }

        /// <summary>
        /// The display level of a raw value: 0 at or below min, 1 at or above max, and
        /// ((value − min) / (max − min))^(1/gamma) between them.
        /// </summary>
        private static double GetLevel(int value, int min, int max, double gamma)
        {
            if (value <= min)
            {
                return 0;
            }
            if (value >= max)
            {
                return 1;
            }
            double level = (double)(value - min) / (max - min);
            return gamma > 0 ? Math.Pow(level, 1 / gamma) : level;
        }

        /// <summary>
        /// Black to the channel colour: each output byte is the level times the colour's byte.
        /// </summary>
        private unsafe static ImageInfo CreateColorSingleLUT(ScreenImageParameter parameter, int bitDepth, OutputFormat format)
        {
            int byteDepth = OutputFormatByteDic[format];
            int entries = 1 << bitDepth;
            float[] ratio = GetColorRationFuncDic[format](parameter.Color, 1.0f);
            ImageInfo lut = AllocateFloats(entries * byteDepth);
            for (int value = 0; value < entries; value++)
            {
                double level = GetLevel(value, (int)parameter.MinContrast, (int)parameter.MaxContrast, parameter.Gamma);
                float* entry = lut.Pointer + value * byteDepth;
                for (int i = 0; i < byteDepth; i++)
                {
                    entry[i] = (float)(level * ratio[i]);
                }
            }
            return lut;
        }

        /// <summary>
        /// A linear ramp first → second over the lower half of the levels and second → third over
        /// the upper half.
        /// </summary>
        private unsafe static ImageInfo CreateThreeColorLinerLUT(int min, int max, Color first, Color second, Color third, int bitDepth, OutputFormat format, double gamma)
        {
            int byteDepth = OutputFormatByteDic[format];
            int entries = 1 << bitDepth;
            ImageInfo lut = AllocateFloats(entries * byteDepth);
            for (int value = 0; value < entries; value++)
            {
                double level = GetLevel(value, min, max, gamma);
                float* entry = lut.Pointer + value * byteDepth;
                if (level <= 0.5)
                {
                    double w = level / 0.5;
                    SetColorScreenValueDic[format](entry, first, second, third, 1 - w, w, 0);
                }
                else
                {
                    double w = (level - 0.5) / 0.5;
                    SetColorScreenValueDic[format](entry, first, second, third, 0, 1 - w, w);
                }
            }
            return lut;
        }

        /// <summary>
        /// The pseudo-colour ramp through four colours at levels 0, 1/3, 2/3 and 1. When alfa is
        /// given, the entries at or below min get it as their alpha (transparent background).
        /// </summary>
        private unsafe static ImageInfo CreateThreeColorCurveLUT(int min, int max, Color first, Color second, Color third, Color fourth, int bitDepth, OutputFormat format, double gamma, byte? alfa)
        {
            int byteDepth = OutputFormatByteDic[format];
            int entries = 1 << bitDepth;
            Color[] stops = { first, second, third, fourth };
            ImageInfo lut = AllocateFloats(entries * byteDepth);
            for (int value = 0; value < entries; value++)
            {
                double level = GetLevel(value, min, max, gamma) * (stops.Length - 1);
                int index = Math.Min((int)level, stops.Length - 2);
                double w = level - index;
                Color from = stops[index];
                Color to = stops[index + 1];
                Color color = Color.FromArgb(
                    (byte)(from.A + (to.A - from.A) * w),
                    (byte)(from.R + (to.R - from.R) * w),
                    (byte)(from.G + (to.G - from.G) * w),
                    (byte)(from.B + (to.B - from.B) * w));
                SetColorValueDic[format](lut.Pointer + value * byteDepth, color, value <= min ? alfa : null);
            }
            return lut;
        }

        /// <summary>
        /// Screen-blends two channels into a new buffer of byteDepth floats per pixel:
        /// a + (1 − a/255) × b for each output byte.
        /// </summary>
        private unsafe static ImageInfo InitializeScreenImageU16(UInt16* imagePointer1, float* colorLUT1, UInt16* imagePointer2, float* colorLUT2, int length, OutputFormat format)
        {
            int byteDepth = OutputFormatByteDic[format];
            ImageInfo merged = AllocateFloats(length * byteDepth);
            float norm = 1.0f / 255;
            float* output = merged.Pointer;
            for (int pixel = 0; pixel < length; pixel++)
            {
                float* a = colorLUT1 + imagePointer1[pixel] * byteDepth;
                float* b = colorLUT2 + imagePointer2[pixel] * byteDepth;
                for (int i = 0; i < byteDepth; i++)
                {
                    *output++ = a[i] + (1 - a[i] * norm) * b[i];
                }
            }
            return merged;
        }

        /// <summary>
        /// Screen-blends one more channel into the buffer in place.
        /// </summary>
        private unsafe static void AddScreenImageU16(ImageInfo merged, UInt16* imagePointer, float* colorLUT, int length, OutputFormat format)
        {
            int byteDepth = OutputFormatByteDic[format];
            float norm = 1.0f / 255;
            float* output = merged.Pointer;
            for (int pixel = 0; pixel < length; pixel++)
            {
                float* b = colorLUT + imagePointer[pixel] * byteDepth;
                for (int i = 0; i < byteDepth; i++, output++)
                {
                    *output = *output + (1 - *output * norm) * b[i];
                }
            }
        }

        /// <summary>
        /// Writes the blend of the buffer and the last channel as output bytes, skipping the row
        /// padding as the two-image writer does.
        /// </summary>
        private unsafe static void SetBitmapSourceU16(byte* outputImagePointer, ImageInfo merged, UInt16* imagePointer, float* colorLUT, int length, int startRowIndex, int width, int subStride, OutputFormat format)
        {
            int byteDepth = OutputFormatByteDic[format];
            float norm = 1.0f / 255;
            float* mergedPointer = merged.Pointer;
            for (int pixel = 0; pixel < length; pixel++)
            {
                float* b = colorLUT + imagePointer[pixel] * byteDepth;
                for (int i = 0; i < byteDepth; i++, mergedPointer++)
                {
                    float value = *mergedPointer + (1 - *mergedPointer * norm) * b[i];
                    outputImagePointer[i] = value > byte.MaxValue ? byte.MaxValue : (byte)value;
                }
                outputImagePointer += byteDepth;
                startRowIndex += 1;
                if (startRowIndex % width == 0)
                {
                    outputImagePointer += subStride;
                }
            }
        }
    }
}
