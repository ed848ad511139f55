/*
 * Turns one or more same-sized grayscale images into a colour picture. Each pixel value is looked
 * up in a per-image colour table (LUT), and when there are several images their colours are
 * screen-blended. MergeImage renders into a locked WPF WriteableBitmap, which it creates or
 * reuses, optionally through a given Dispatcher. SetImageData writes into a caller-supplied buffer
 * that has no row padding. Both build the LUTs through InitializeLUTMode, split the pixel indices
 * into ranges with Partitioner, and run RunSingleImage, RunTwoImage or RunMultiImage in parallel
 * on each range, freeing the unmanaged LUT memory once the parallel loop has finished.
 * CreateContrastImage uses the same LUT builder to draw a horizontal colour bar for a value range.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public partial class ScreenImageManagerPF
    {
        /// <summary>
        /// Byte layout of one output pixel; the value selects the per-format entries in the
        /// dictionaries below and the byte count in OutputFormatByteDic.
        /// </summary>
        public enum OutputFormat
        {
            RGB,
            BGRA
        }
        /// <summary>
        /// When true and the output is BGRA, CreatePseudoColorLUT passes an alpha of 0 to the curve
        /// LUT builder; with RGB output the flag has no effect.
        /// </summary>
        public static bool MinColorTransparentFromPseudoAndBGRA = true;

        /// <summary>
        /// Bytes per output pixel, also used as the number of float entries per LUT slot: a pixel
        /// value v reads LUT entries v*3 to v*3+2 for RGB, or v*4 to v*4+3 for BGRA.
        /// </summary>
        private static Dictionary<OutputFormat, int> OutputFormatByteDic = new Dictionary<OutputFormat, int>()
        {
            {OutputFormat.RGB,3},
            {OutputFormat.BGRA,4}
        };

        /// <summary>
        /// Splits a colour into channel fractions in output byte order, each channel divided by
        /// norm; with norm 255, opaque pure red becomes {1,0,0} for RGB and {0,0,1,1} for BGRA.
        /// </summary>
        private static Dictionary<OutputFormat, Func<Color, float, float[]>> GetColorRationFuncDic = new Dictionary<OutputFormat, Func<Color, float, float[]>>()
        {
            {
                OutputFormat.RGB,
                (color, norm) =>
                {
                    return new float[]
                    {
                        color.R / norm,
                        color.G / norm,
                        color.B / norm
                    };
                }
            },
            {
                OutputFormat.BGRA,
                (color, norm) =>
                {
                    return new float[]
                    {
                        color.B / norm,
                        color.G / norm,
                        color.R / norm,
                        color.A/norm
                    };
                }
            }
        };


        /// <summary>
        /// Same channel order as above, but as raw bytes: three for RGB and four (B, G, R, A) for
        /// BGRA.
        /// </summary>
        private static Dictionary<OutputFormat, Func<Color, byte[]>> ColorToArrayDic = new Dictionary<OutputFormat, Func<Color, byte[]>>()
        {
            {
                OutputFormat.RGB,
                (color) =>
                {
                    return new byte[]
                    {
                        color.R,
                        color.G,
                        color.B
                    };
                }
            },
            {
                OutputFormat.BGRA,
                (color) =>
                {
                    return new byte[]
                    {
                        color.B,
                        color.G,
                        color.R,
                        color.A
                    };
                }
            }
        };


        /// <summary>
        /// Writes a colour into one LUT slot of floats; alfa, when given, replaces the colour's own
        /// alpha.
        /// </summary>
        private unsafe delegate void SetColorValueDelegate(float* pointer, Color color , byte? alfa = null);
        /// <summary>
        /// Writes into one LUT slot the sum of three colours, each weighted by its ratio.
        /// </summary>
        private unsafe delegate void SetColorScreenValueDelegate(float* pointer, Color first, Color second, Color third, double firstRatio, double secondRatio, double thirdRatio);

        /// <summary>
        /// RGB writes R, G and B into three floats and ignores the alpha argument; BGRA writes B, G
        /// and R, then the override alpha or, when that is null, the colour's own alpha.
        /// </summary>
        private unsafe static Dictionary<OutputFormat, SetColorValueDelegate> SetColorValueDic = new Dictionary<OutputFormat, SetColorValueDelegate>()
        {
            {
                OutputFormat.RGB,
                (pointer, color, afla) =>
                {

                    *pointer = color.R;
                    *(pointer + 1) = color.G;
                    *(pointer + 2) = color.B;
                }
            },
            {
                OutputFormat.BGRA,
                (pointer, color, afla) =>
                {
                    *pointer = color.B;
                    *(pointer + 1) = color.G;
                    *(pointer + 2) = color.R;
                    *(pointer + 3) = afla.HasValue ? afla.Value : color.A;
                }
            }
        };

        /// <summary>
        /// Each channel is the ratio-weighted sum of the three colours, capped at 255 before the
        /// byte cast; e.g. ratios 0.5/0.5/0 of red (255,0,0) and white (255,255,255) give R 255, G
        /// 127.5 → 127, B 127.
        /// </summary>
        private unsafe static Dictionary<OutputFormat, SetColorScreenValueDelegate> SetColorScreenValueDic = new Dictionary<OutputFormat, SetColorScreenValueDelegate>()
        {
            {
                OutputFormat.RGB,
                (pointer, first, second, third, firstRatio, secondRatio, thirdRatio) =>
                {
                    double r = firstRatio * first.R + secondRatio * second.R + thirdRatio * third.R;
                    double g = firstRatio * first.G + secondRatio * second.G + thirdRatio * third.G;
                    double b = firstRatio * first.B + secondRatio * second.B + thirdRatio * third.B;
                    *pointer = r > System.Byte.MaxValue ? System.Byte.MaxValue : (byte)r;
                    *(pointer + 1) = g > System.Byte.MaxValue ? System.Byte.MaxValue : (byte)g;
                    *(pointer + 2) = b > System.Byte.MaxValue ? System.Byte.MaxValue : (byte)b;
                }
            },
            {
                OutputFormat.BGRA,
                (pointer, first, second, third, firstRatio, secondRatio, thirdRatio) =>
                {
                    // Alpha is blended with the same weights as the colour channels, so BGRA slots
                    // carry a mixed transparency.
                    double a = firstRatio * first.A + secondRatio * second.A + thirdRatio * third.A;
                    double r = firstRatio * first.R + secondRatio * second.R + thirdRatio * third.R;
                    double g = firstRatio * first.G + secondRatio * second.G + thirdRatio * third.G;
                    double b = firstRatio * first.B + secondRatio * second.B + thirdRatio * third.B;
                    *pointer = b > System.Byte.MaxValue ? System.Byte.MaxValue : (byte)b;
                    *(pointer + 1) = g > System.Byte.MaxValue ? System.Byte.MaxValue : (byte)g;
                    *(pointer + 2) = r > System.Byte.MaxValue ? System.Byte.MaxValue : (byte)r;
                    *(pointer + 3) = a > System.Byte.MaxValue ? System.Byte.MaxValue : (byte)a;
                }
            }
        };

        /// <summary>
        /// Always renders into a newly created bitmap, since outImage starts null.
        /// </summary>
        public static BitmapSource MergeImage(List<YImage> imageList, List<ScreenImageParameter> parameterList)
        {
            WriteableBitmap outImage = null;
            MergeImage(ref outImage, imageList, parameterList, null);
            return outImage;
        }

        /// <summary>
        /// Reuses outImage when its size and pixel format match the first image, otherwise replaces
        /// it; runs on the calling thread without a dispatcher.
        /// </summary>
        public static BitmapSource MergeImage(ref WriteableBitmap outImage, List<YImage> imageList, List<ScreenImageParameter> parameterList)
        {
            MergeImage(ref outImage, imageList, parameterList, null);
            return outImage;
        }

        /// <summary>
        /// Renders imageList into outImage as Rgb24. Every image is read as having the first
        /// image's width and height, and parameterList needs an entry for each index of imageList.
        /// With a dispatcher, bitmap creation, Lock and Unlock run on that dispatcher's thread,
        /// while the pixel loops run on the caller's and thread-pool threads against the back
        /// buffer pointer.
        /// </summary>
        public unsafe static void MergeImage(ref WriteableBitmap outImage, List<YImage> imageList, List<ScreenImageParameter> parameterList, Dispatcher createImageDispatcher)
        {
            // An empty list yields a null bitmap rather than an empty image.
            if (imageList.Count == 0)
            {
                outImage = null;
                return;
            }

            // The merged output is always RGB, to match the Rgb24 bitmap format, even though the
            // helpers also support BGRA.
            OutputFormat format = OutputFormat.RGB;
            PixelFormat outputFormat = PixelFormats.Rgb24;

            var first = imageList.First();
            int width = first.Width;
            int height = first.Height;
            // Total pixel count; the partitioner ranges below are indices into 0..lng-1.
            int lng = width * height;
            byte* outImagePointer = (byte*)IntPtr.Zero;
            int outImageStride = 0;
            int subStride = 0;
            // Reuses the bitmap only when width, height and format all match, then locks it and
            // stores the back buffer pointer and stride in the outer locals that the pixel loops
            // read.
            Func<WriteableBitmap, WriteableBitmap> createWriteableBitmap = (tempOutImage) =>
            {
                if ((tempOutImage == null) || (tempOutImage.PixelWidth != width || tempOutImage.PixelHeight != height || tempOutImage.Format != outputFormat))
                {
                    tempOutImage = new WriteableBitmap(width, height, 96, 96, outputFormat, null);
                }
                tempOutImage.Lock();
                outImagePointer = (byte*)tempOutImage.BackBuffer.ToPointer();
                outImageStride = tempOutImage.BackBufferStride;
                // subStride is the padding at the end of each back-buffer row: e.g. width 5 in
                // Rgb24 needs 15 bytes, so a stride of 16 leaves 1 byte to skip after every row.
                subStride = outImageStride - width * outputFormat.BitsPerPixel / 8;
                return tempOutImage;
            };

            // WriteableBitmap is a DispatcherObject, so creating and locking it through the owning
            // dispatcher keeps that access on its thread; the bitmap stays locked until
            // unlockImage runs.
            outImage = createImageDispatcher != null ? (WriteableBitmap)createImageDispatcher.Invoke(createWriteableBitmap, outImage) : createWriteableBitmap(outImage);


            // Splits the pixel indices into contiguous [Item1, Item2) ranges; each range writes
            // its own span of the back buffer, so the parallel bodies share no writable state.
            OrderablePartitioner<Tuple<int, int>> rangePartitioner = Partitioner.Create(0, lng);
            // The LUTs are built once, before the parallel loops, and every range reads them
            // without changing them.
            List<ChannelImage> chImage = InitializeLUTMode(imageList, parameterList, format);

            // Routine by image count: one image is mapped through its LUT, two are screen-blended
            // directly, and three or more are accumulated in a temporary buffer per range.
            if (imageList.Count == 1)
            {
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    RunSingleImage(outImagePointer, chImage, range, width, subStride, format);
                });
            }
            else if (imageList.Count == 2)
            {
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    RunTwoImage(outImagePointer, chImage, range, width, subStride, format);
                });
            }
            else
            {
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    RunMultiImage(outImagePointer, chImage, range, width, subStride, format);
                });
            }


            // Parallel.ForEach returns only after every range has finished, so the unmanaged LUT
            // memory can be released here.
            foreach (var image in chImage)
            {
                Marshal.FreeHGlobal(image.LUT.IntPtr);
            }

            // Marking the whole image dirty before Unlock makes WPF pick up every pixel written
            // through the back buffer.
            Action<WriteableBitmap> unlockImage = (tempImage) =>
            {
                tempImage.AddDirtyRect(new Int32Rect(0, 0, tempImage.PixelWidth, tempImage.PixelHeight));
                tempImage.Unlock();
            };
            if(createImageDispatcher != null)
            {
                createImageDispatcher.Invoke(unlockImage, outImage);
            }
            else
            {
                unlockImage(outImage);
            }
        }

        /// <summary>
        /// Draws a horizontal colour bar: every row is identical, and column j shows the colour
        /// that the value usedMin + j*cw gets under the parameter's contrast settings. The bitmap
        /// is created when null and is always Rgb24. Lock runs on the calling thread, so the call
        /// belongs on the bitmap's owning thread. Nothing is drawn when width is 0 or less.
        /// </summary>
        public unsafe static void CreateContrastImage(int width, int height, ScreenImageParameter parameter, double min, double max, ref WriteableBitmap bitmap)
        {
            WriteableBitmap outImage = bitmap;
            if (width > 0)
            {
                if (bitmap == null)
                {
                    outImage = new WriteableBitmap(width, height, 96, 96, PixelFormats.Rgb24, null);
                }

                // The displayed range is widened to include the contrast limits: e.g. min 0, max
                // 1000 with contrast 100..500 stays 0..1000, but contrast 100..1500 widens it to
                // 0..1500.
                double usedMin = min;
                double usedMax = max;
                if (min > parameter.MinContrast)
                {
                    usedMin = parameter.MinContrast;
                }
                if (max < parameter.MaxContrast)
                {
                    usedMax = parameter.MaxContrast;
                }

                // A 16-bit LUT gives 65536 slots across the displayed range, so bitMax is 65535.
                int bitDepth = 16;
                double bitMax = Math.Pow(2, bitDepth) - 1;

                OutputFormat format = OutputFormat.RGB;

                // ch is value units per LUT slot and cw is value units per column; with span 1000
                // and width 100, ch = 1000/65535 ≈ 0.01526 and cw = 10.
                double span = usedMax - usedMin;
                double cMin = -usedMin;
                double ch = (double)span / bitMax;
                double cw = (double)span / width;

                // The contrast limits are moved into LUT-slot space on a clone, so the caller's
                // parameter stays unchanged; with the numbers above, contrast 100..500 becomes
                // about 6553.5..32767.5.
                ScreenImageParameter parameterClone = parameter.Clone() as ScreenImageParameter;
                parameterClone.MinContrast = (parameter.MinContrast + cMin) / ch;
                parameterClone.MaxContrast = (parameter.MaxContrast + cMin) / ch;
                ImageInfo colorLUT = CreateColorLUT(parameterClone, bitDepth, format);

                outImage.Lock();
                byte* outputImagePointer = (byte*)outImage.BackBuffer.ToPointer();
                int outputImageStride = outImage.BackBufferStride;

                for (int i = 0; i < height; i++)
                {
                    for (int j = 0; j < width; j++)
                    {
                        // Converts the column's value to a LUT slot: j = 10 gives 100/0.01526 ≈
                        // 6553, the slot of the lower contrast limit. Three bytes per pixel match
                        // both Rgb24 and the RGB LUT layout.
                        int temp = (int)(((double)j * cw + usedMin + cMin) / ch);
                        byte* tempPtr = outputImagePointer + j * 3 + i * outputImageStride;
                        *tempPtr = (byte)colorLUT.Pointer[temp * 3];
                        *(tempPtr + 1) = (byte)colorLUT.Pointer[temp * 3 + 1];
                        *(tempPtr + 2) = (byte)colorLUT.Pointer[temp * 3 + 2];
                    }
                }

                // The LUT is freed only after the loop has read it, and bitmap is set to the
                // possibly new instance.
                outImage.AddDirtyRect(new Int32Rect(0, 0, outImage.PixelWidth, outImage.PixelHeight));
                outImage.Unlock();
                Marshal.FreeHGlobal(colorLUT.IntPtr);
                bitmap = outImage;
            }
        }

        /// <summary>
        /// Writes the blended pixels into an unmanaged buffer in the chosen format. subStride is 0,
        /// so dst must hold width*height pixels with no row padding, e.g. 640*480*4 bytes for BGRA.
        /// Returns without writing when the list is empty or dst is zero.
        /// </summary>
        public unsafe static void SetImageData(IntPtr dst, List<YImage> imageList, List<ScreenImageParameter> parameterList, OutputFormat format)
        {
            if (imageList.Count == 0 || dst == IntPtr.Zero)
            {
                return;
            }
            var first = imageList.First();
            int width = first.Width;
            int height = first.Height;
            int lng = width * height;

            byte* outImagePointer = (byte*)dst.ToPointer();
            int outImageStride = first.Width;
            int subStride = 0;

            OrderablePartitioner<Tuple<int, int>> rangePartitioner = Partitioner.Create(0, lng);

            List<ChannelImage> chImage = InitializeLUTMode(imageList, parameterList, format);

            if (imageList.Count == 1)
            {
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    RunSingleImage(outImagePointer, chImage, range, width, subStride, format);
                });
            }
            else if (imageList.Count == 2)
            {
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    RunTwoImage(outImagePointer, chImage, range, width, subStride, format);
                });
            }
            else
            {
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    RunMultiImage(outImagePointer, chImage, range, width, subStride, format);
                });
            }
            foreach (var image in chImage)
            {
                Marshal.FreeHGlobal(image.LUT.IntPtr);
            }

        }

        /// <summary>
        /// Builds one ChannelImage per non-null image, with a LUT from the parameter at the same
        /// index: U8 gets an 8-bit LUT, U16 a 16-bit one, and any other type a null LUT. Null
        /// images are skipped, so every later entry moves down one position in the result.
        /// </summary>
        private static List<ChannelImage> InitializeLUTMode(List<YImage> imageList, List<ScreenImageParameter> parameterList, OutputFormat format)
        {
            List<ChannelImage> channelImageList = new List<ChannelImage>();
            for (int loop = 0; loop < imageList.Count; loop++)
            {
                var image = imageList[loop];
                if (image != null)
                {
                    ImageInfo info = null;
                    if (image.Type == ImageType.U8 || image.Type == ImageType.U16)
                    {
                        info = CreateColorLUT(parameterList[loop], image.Type == ImageType.U8 ? 8 : 16, format);
                    }
                    ChannelImage channelImage = new ChannelImage { Image = imageList[loop], LUT = info };
                    channelImageList.Add(channelImage);
                }
            }

            return channelImageList;
        }

        /// <summary>
        /// An unmanaged LUT: IntPtr is the allocation released with Marshal.FreeHGlobal, and
        /// Pointer reads the same memory as floats.
        /// </summary>
        private class ImageInfo
        {
            public IntPtr IntPtr { get; set; }
            public unsafe float* Pointer { get; set; }
            public int Length { get; set; }
        }

        #region ChannelImage
        /// <summary>
        /// Pairs a source image with the LUT that colours it.
        /// </summary>
        private class ChannelImage
        {
            public YImage Image { get; set; }
            public ImageInfo LUT { get; set; }
        }
        #endregion

        #region Create Color LUT function
        /// <summary>
        /// Picks the LUT builder from parameter.Mode: Single, Monochrome (pseudo-colour) or
        /// Highlight; any other mode returns null.
        /// </summary>
        private static ImageInfo CreateColorLUT(ScreenImageParameter parameter, int bitDepth, OutputFormat outputFormat)
        {
            ImageInfo colorLUT = null;

            if (parameter.Mode == ColorScreenMode.Single)
            {
                colorLUT = CreateColorSingleLUT(parameter,bitDepth, outputFormat );
            }
            else if (parameter.Mode == ColorScreenMode.Monochrome)
            {
                colorLUT = CreatePseudoColorLUT(parameter, bitDepth, outputFormat );
            }
            else if (parameter.Mode == ColorScreenMode.Highlight)
            {
                colorLUT = CreateHighlightColorLUT(parameter, bitDepth, outputFormat, 1.5);
            }

            return colorLUT;
        }

        /// <summary>
        /// Passes black, parameter.Color and white as the three colours between the contrast
        /// limits, truncated to integers, with gamma scaled by gammaRatio; CreateColorLUT passes
        /// 1.5, so a Gamma of 1 becomes 1.5.
        /// </summary>
        private static ImageInfo CreateHighlightColorLUT(ScreenImageParameter parameter, int bitDepth, OutputFormat format, double gammaRatio)
        {
            return (CreateThreeColorLinerLUT((int)parameter.MinContrast, (int)parameter.MaxContrast, Colors.Black, parameter.Color, Colors.White, bitDepth, format, parameter.Gamma * gammaRatio));
        }

        /// <summary>
        /// Passes black, blue, lime and red with gamma 1 between the contrast limits; afla stays
        /// null unless the output is BGRA and MinColorTransparentFromPseudoAndBGRA is set, in which
        /// case 0 is passed.
        /// </summary>
        private static ImageInfo CreatePseudoColorLUT(ScreenImageParameter parameter, int bitDepth, OutputFormat format)
        {
            byte? afla = null;
            if (MinColorTransparentFromPseudoAndBGRA && format == OutputFormat.BGRA)
            {
                afla = 0;
            }
            return (CreateThreeColorCurveLUT((int)parameter.MinContrast, (int)parameter.MaxContrast, Colors.Black, Colors.Blue, Colors.Lime, Colors.Red, bitDepth, format, 1, afla));
        }
        #endregion

        #region Run Image Method
        /// <summary>
        /// Maps one range of a single image through its LUT. offsetCount is the row of the range's
        /// first pixel and startRowIndex is its column; e.g. width 100, start 250, RGB and
        /// subStride 4 give row 2, column 50 and a byte offset of 250*3 + 4*2 = 758, the same as 2
        /// rows of 304 bytes plus 50*3. Only U16 is handled; U8, I32 and F32 throw
        /// NotSupportedException.
        /// </summary>
        private unsafe static void RunSingleImage(byte* outImagePointer, List<ChannelImage> imageList, Tuple<int, int> range, int width, int subStride, OutputFormat format)
        {
            int length = range.Item2 - range.Item1;
            int offsetCount = range.Item1 / width;
            int startRowIndex = range.Item1 % width;

            byte* outputImageTempPointer = outImagePointer + (range.Item1) * OutputFormatByteDic[format] + subStride * offsetCount;
            var image = imageList[0];

            if (image.Image.Type == ImageType.U8)
            {
                throw new NotSupportedException();
            }
            else if (image.Image.Type == ImageType.U16)
            {
                // The source is a packed width*height array, so the range start is also the offset
                // in 16-bit elements.
                UInt16* imageData = ((UInt16*)((Int16*)image.Image.ImageData.ToPointer() + range.Item1));
                SetBitmapSourceU16(outputImageTempPointer, imageData, length, image.LUT, startRowIndex, width, subStride, format);
            }
            else if (image.Image.Type == ImageType.I32)
            {
                throw new NotSupportedException();
            }
            else if (image.Image.Type == ImageType.F32)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Copies the LUT slot of each 16-bit value into the output, truncating floats to bytes, so
        /// the LUT must hold a slot for every value up to 65535. startRowIndex counts columns, and
        /// each time it reaches a multiple of width the row padding is skipped; e.g. starting at
        /// column 50 with width 100, the padding is skipped after the 50th pixel.
        /// </summary>
        private unsafe static void SetBitmapSourceU16(byte* outImagePointer, UInt16* imagePointer, int length, ImageInfo colorLUT, int startRowIndex, int width, int subStride, OutputFormat format)
        {
            float* colorLUTPointer = colorLUT.Pointer;
            int byteDepth = OutputFormatByteDic[format];
            for (UInt16* endPointer = imagePointer + length; imagePointer < endPointer; imagePointer += 1)
            {
                float* tempPointer = colorLUTPointer + (*imagePointer) * byteDepth;
                for (int i = 0; i < byteDepth; i++)
                {
                    outImagePointer[i] = (byte)tempPointer[i];
                }
                outImagePointer += byteDepth;
                startRowIndex += 1;

                if (startRowIndex % width == 0)
                {
                    outImagePointer += subStride;
                }

            }
        }

        /// <summary>
        /// Blends two images pixel by pixel over one range; only image1's type is checked, and
        /// image2 is read as 16-bit data with the same layout.
        /// </summary>
        private unsafe static void RunTwoImage(byte* outImagePointer, List<ChannelImage> imageList, Tuple<int, int> range, int width, int subStride, OutputFormat format)
        {
            int length = range.Item2 - range.Item1;
            int offsetCount = range.Item1 / width;
            int startRowIndex = range.Item1 % width;

            ChannelImage image1 = imageList[0];
            ChannelImage image2 = imageList[1];

            byte* outputImagePointer = outImagePointer + (range.Item1) * OutputFormatByteDic[format] + subStride * offsetCount;

            if (image1.Image.Type == ImageType.U8)
            {
                throw new NotSupportedException();
            }
            else if (image1.Image.Type == ImageType.U16)
            {
                UInt16* imagePointer1 = (UInt16*)((Int16*)image1.Image.ImageData.ToPointer() + range.Item1);
                UInt16* imagePointer2 = (UInt16*)((Int16*)image2.Image.ImageData.ToPointer() + range.Item1);

                SetBitmapSourceU16(outputImagePointer, imagePointer1, image1.LUT.Pointer, imagePointer2, image2.LUT.Pointer, length, startRowIndex, width, subStride, format);

                return;
            }
            else if (image1.Image.Type == ImageType.I32)
            {
                throw new NotSupportedException();
            }
            else if (image1.Image.Type == ImageType.F32)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Screen-blends the two LUT colours channel by channel: out = a + (1 - a/255)*b, which
        /// equals 255 - (255-a)(255-b)/255 and stays within 0..255 for inputs in that range. E.g. a
        /// = b = 128 gives 128 + 0.498*128 ≈ 191.7, written as 191. In BGRA the alpha channel is
        /// blended the same way.
        /// </summary>
        private unsafe static void SetBitmapSourceU16(byte* outputImagePointer, UInt16* imagePointer1, float* colorLUT1, UInt16* imagePointer2, float* colorLUT2, int length, int startRowIndex, int width, int subStride, OutputFormat format)
        {
            float norm = 1.0f / 255;
            int byteDepth = OutputFormatByteDic[format];

            for (UInt16* endPointer = imagePointer1 + length; imagePointer1 < endPointer; imagePointer1 += 1, imagePointer2 += 1)
            {
                float* tempPointer1 = colorLUT1 + (*imagePointer1) * byteDepth;
                float* tempPointer2 = colorLUT2 + (*imagePointer2) * byteDepth;
                for (int i = 0; i < byteDepth; i++)
                {
                    outputImagePointer[i] = (byte)(tempPointer1[i] + (1 - tempPointer1[i] * norm) * tempPointer2[i]);
                }
                outputImagePointer += byteDepth;
                startRowIndex += 1;

                if (startRowIndex % width == 0)
                {
                    outputImagePointer += subStride;
                }
            }
        }

        /// <summary>
        /// Uses the same row and column split as RunSingleImage, but the output offset is applied
        /// later, in RunMultiImageU16; only U16 is handled.
        /// </summary>
        private unsafe static void RunMultiImage(byte* outImagePointer, List<ChannelImage> imageList, Tuple<int, int> range, int width, int subStride, OutputFormat format)
        {
            int length = range.Item2 - range.Item1;
            int offsetCount = range.Item1 / width;
            int startRowIndex = range.Item1 % width;

            var image = imageList[0];
            if (image.Image.Type == ImageType.U8)
            {
                throw new NotSupportedException();
            }
            else if (image.Image.Type == ImageType.U16)
            {
                RunMultiImageU16(outImagePointer, imageList, range, width, subStride, length, offsetCount, startRowIndex, format);
            }
            else if (image.Image.Type == ImageType.I32)
            {
                throw new NotSupportedException();
            }
            else if (image.Image.Type == ImageType.F32)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Builds a temporary screen buffer from the first two images and adds images 2 to Count-2
        /// into it. It then passes that buffer, the last image and its LUT to SetBitmapSourceU16 to
        /// write the output. With three images the loop adds nothing; with five it adds images 2
        /// and 3. Each range allocates and frees its own buffer, so parallel ranges never share
        /// one.
        /// </summary>
        private unsafe static void RunMultiImageU16(byte* outImagePointer, List<ChannelImage> imageList, Tuple<int, int> range, int width, int subStride, int length, int offsetCount, int startRowIndex, OutputFormat format)
        {
            ChannelImage image = imageList[0];
            ChannelImage image1 = imageList[1];
            Int16* imagePointer = (Int16*)image.Image.ImageData.ToPointer() + range.Item1;
            UInt16* imagePointer1 = (UInt16*)((Int16*)image1.Image.ImageData.ToPointer() + range.Item1);
            var mergedImage = InitializeScreenImageU16((UInt16*)imagePointer, image.LUT.Pointer, imagePointer1, image1.LUT.Pointer, length, format);

            int byteDepth = OutputFormatByteDic[format];
            for (int i = 2; i < imageList.Count - 1; i++)
            {
                ChannelImage image2 = imageList[i];
                UInt16* imagePointer2 = (UInt16*)((Int16*)image2.Image.ImageData.ToPointer() + range.Item1);
                AddScreenImageU16(mergedImage, imagePointer2, image2.LUT.Pointer, length, format);
            }
            ChannelImage lastImage = imageList[imageList.Count - 1];
            UInt16* lastImagePointer = (UInt16*)((Int16*)lastImage.Image.ImageData.ToPointer() + range.Item1);

            SetBitmapSourceU16(outImagePointer + (range.Item1) * byteDepth + subStride * offsetCount, mergedImage, lastImagePointer, lastImage.LUT.Pointer, length, startRowIndex, width, subStride, format);
            // The buffer is freed only after the output has been written from it.
            Marshal.FreeHGlobal(mergedImage.IntPtr);
        }
        #endregion
    }
}
