/*
 * Turns a 2D intensity image into 3 bytes per pixel using a blue, cyan, green, yellow, red colour
 * ramp. Each public overload ends in one private worker per input type. The worker first fills a
 * lookup table with one colour per integer intensity step above minIntensity. It then colours
 * pixels in parallel chunks, painting values at or above maxIntensity red and values at or below
 * minIntensity blue. The double[,] input is indexed [row, column], while the ushort[] input is a
 * flat row-major buffer handled through pointers into unmanaged and pinned memory.
 */
using System;

namespace Welbetor.LS.ICM.AdjustmentTool.Model
{
    /// <summary>
    /// 色変換クラス
    /// </summary>
    public class PseudoColorConvertor
    {
        /// <summary>
        /// 並行処理分割数
        /// </summary>
        private const int parallelValue = 100000;


        /// <summary>
        /// double型に対応する輝度情報をBGR 255色版bitmap形式にて出力する
        /// </summary>
        /// <param name="source">double型の輝度情報２次元情報</param>
        /// <param name="minIntensity">輝度情報の最小値</param>
        /// <param name="maxIntensity">輝度情報の最大値</param>
        /// <returns>BGR 255色版bitmap形式の２次元情報</returns>
        public byte[] Convert(double[,] source, double minIntensity, double maxIntensity)
        {
            // The double literal 1d selects the private double[,] worker with a levelRatio of 1,
            // so every integer intensity step keeps its own colour.
            return Convert(source, minIntensity, maxIntensity, 1d);
        }

        /// <summary>
        /// ushort型に対応する輝度情報をBGR 255色版bitmap形式にて出力する
        /// </summary>
        /// <param name="source">ushort型の輝度情報２次元情報</param>
        /// <param name="minIntensity">輝度情報の最小値</param>
        /// <param name="maxIntensity">輝度情報の最大値</param>
        /// <returns>BGR 255色版bitmap形式の２次元情報</returns>
        public byte[] Convert(ushort[] source, double minIntensity, double maxIntensity)
        {
            // The int 1 converts to double and selects the private ushort worker with a levelRatio
            // of 1.
            return Convert(source, minIntensity, maxIntensity, 1);
        }


        /// <summary>
        /// double型に対応する輝度情報をBGR 255色版bitmap形式にて出力する。輝度レベルの分割数が指定さされていた場合は指定数に合わせて表色データが変わる
        /// </summary>
        /// <param name="source">double型の輝度情報２次元配列</param>
        /// <param name="minIntensity">輝度情報の最小値</param>
        /// <param name="maxIntensity">輝度情報の最大値</param>
        /// <param name="stepCount">輝度レベル分割数</param>
        /// <returns>BGR 255色版bitmap形式の２次元情報</returns>
        public byte[] Convert(double[,] source, double minIntensity, double maxIntensity, int stepCount)
        {
            // Turns a step count into a band width in intensity units. For example, min 0, max
            // 1000 and stepCount 5 give 250, so intensities 0..249 share one colour, 250..499
            // share the next, and so on.
            double levelRatio = (maxIntensity - minIntensity) / (stepCount - 1);
            return Convert(source, minIntensity, maxIntensity, levelRatio);
        }

        /// <summary>
        /// double型に対応する輝度情報をBGR 255色版bitmap形式にて出力する。輝度レベルの分割数が指定さされていた場合は指定数に合わせて表色データが変わる
        /// </summary>
        /// <param name="source">double型の輝度情報２次元配列</param>
        /// <param name="minIntensity">輝度情報の最小値</param>
        /// <param name="maxIntensity">輝度情報の最大値</param>
        /// <param name="levelRatio">輝度レベル中心値との比率（輝度レベルの分割数を考慮した場合は1＝単数見の数を２とした場合はlevel=0.5）</param>
        /// <returns>BGR 255色版bitmap形式の２次元情報</returns>
        private byte[] Convert(double[,] source, double minIntensity, double maxIntensity, double levelRatio)
        {
            int height = source.GetLength(0);
            int width = source.GetLength(1);
            // Three bytes per pixel, with rows laid out one after another.
            var color = new byte[height * width * 3];

            // range counts the integer steps from min to max inclusive, and ratio maps that span
            // onto 0..255. For example, min 100 and max 355 give range 256 and ratio 1. When min
            // equals max, ratio is 0 and every table entry gets the lowest colour, blue.
            double range = maxIntensity - minIntensity + 1;

            //矯正倍率
            double ratio = (range - 1) != 0 ? 255 / (range - 1) : 0;

            // a equals 255/64, so each channel ramps fully across one 64-level quarter of the
            // 0..255 scale.
            double a = 3.984375;
            //ルックアップテーブル使用
            byte[,] cashColor = new byte[(int)range + 1, 3];

            // One table row per integer step from minIntensity. Column 0 holds red, column 1 green
            // and column 2 blue.
            for (int i = 0; i < (int)range + 1; i++)
            {
                // Snaps i onto the middle of its levelRatio band and scales it to 0..255. With
                // levelRatio 1 this is (i + 0.5) * ratio.
                double level = (Math.Floor(i / levelRatio) + 0.5) * levelRatio * ratio;

                // Example with ratio 1 and i 100: level is 100.5, which falls in the 63..127 band.
                // Blue is (int)(255 - 37.5 * a + 0.5) = 106, green is 255 and red is 0.
                int blue = level <= 63 ? 255 : level <= 127 ? (int)(255 - (level - 63) * a + 0.5) : 0;
                int green = level <= 63 ? (int)(level * a + 0.5) : level <= 191 ? 255 : (int)(255 - (level - 191) * a + 0.5);
                int red = level <= 127 ? 0 : level <= 191 ? (int)((level - 127) * a + 0.5) : 255;

                // Stored in red, green, blue order, which is also the byte order used when pixels
                // are written.
                cashColor[i, 0] = red > 255 ? (byte)255 : (byte)red;
                cashColor[i, 1] = green > 255 ? (byte)255 : (byte)green;
                cashColor[i, 2] = blue > 255 ? (byte)255 : (byte)blue;
            }

            // Splits the rows into chunks of about parallelValue pixels. For example, width 2048
            // gives 48 rows per chunk. Height 2048 then gives 42 full chunks plus one chunk for
            // the 32 leftover rows, 43 in all.
            int parallelHeightStep = parallelValue / width;

            int parallelCount = height / parallelHeightStep;

            if (height % parallelHeightStep != 0)
                parallelCount++;

            // Each chunk writes only its own rows of color and only reads the table, so the tasks
            // share no mutable state.
            System.Threading.Tasks.Parallel.For(0, parallelCount, startHeightIndex =>
            {

                // Stops at the chunk size or at the last row, whichever comes first, which bounds
                // the final partial chunk.
                for (int i = 0, y = startHeightIndex * parallelHeightStep; y < height && i < parallelHeightStep; i++, y++)
                {
                    int colorHeightIndex = y * width * 3;
                    for (int x = 0; x < width; x++)
                    {
                        int colorWidthIndex = colorHeightIndex + x * 3;

                        double data = source[y, x];

                        // The range checks come first, so the table is only read for values
                        // strictly between min and max.
                        if (data >= maxIntensity)
                        {
                            //Red
                            color[colorWidthIndex] = 255;
                            color[colorWidthIndex + 1] = 0;
                            color[colorWidthIndex + 2] = 0;
                        }
                        else if (data <= minIntensity)
                        {
                            //Blue
                            color[colorWidthIndex] = 0;
                            color[colorWidthIndex + 1] = 0;
                            color[colorWidthIndex + 2] = 255;
                        }
                        else
                        {
                            // Rounds to the nearest integer step. For example, min 100 and data
                            // 199.7 give index 100.
                            int index = (int)(data - minIntensity + 0.5);

                            color[colorWidthIndex] = cashColor[index, 0];
                            color[colorWidthIndex + 1] = cashColor[index, 1];
                            color[colorWidthIndex + 2] = cashColor[index, 2];
                        }
                    }
                }
            });

            return color;
        }

        /// <summary>
        /// ushort型に対応する輝度情報をBGR 255色版bitmap形式にて出力する。輝度レベルの分割数が指定さされていた場合は指定数に合わせて表色データが変わる
        /// </summary>
        /// <param name="source">ushort型の輝度情報２次元配列</param>
        /// <param name="minIntensity">輝度情報の最小値</param>
        /// <param name="maxIntensity">輝度情報の最大値</param>
        /// <param name="levelRatio">輝度レベル中心値との比率（輝度レベルの分割数を考慮した場合は1＝単数見の数を２とした場合はlevel=0.5）</param>
        /// <returns>BGR 255色版bitmap形式の２次元情報</returns>
        private unsafe byte[] Convert(ushort[] source, double minIntensity, double maxIntensity, double levelRatio)
        {
            double range = maxIntensity - minIntensity + 1;

            //矯正倍率
            double ratio = (range - 1) != 0 ? 255 / (range - 1) : 0;

            double a = 3.984375;

            // The table lives in unmanaged memory at 3 bytes per step and is released with
            // FreeHGlobal after all pixels are written.
            IntPtr p = System.Runtime.InteropServices.Marshal.AllocHGlobal(((int)range + 1) * 3);

            byte* cashColorPointer = (byte*)p.ToPointer();

            for (int i = 0; i < (int)range + 1; i++)
            {
                // Here i / levelRatio is not floored, so level works out to (i + 0.5 * levelRatio)
                // * ratio.
                double level = ((i / levelRatio) + 0.5) * levelRatio * ratio;

                int blue = level <= 63 ? 255 : level <= 127 ? (int)(255 - (level - 63) * a + 0.5) : 0;
                int green = level <= 63 ? (int)(level * a + 0.5) : level <= 191 ? 255 : (int)(255 - (level - 191) * a + 0.5);
                int red = level <= 127 ? 0 : level <= 191 ? (int)((level - 127) * a + 0.5) : 255;


                *(cashColorPointer++) = red > 255 ? (byte)255 : (byte)red;
                *(cashColorPointer++) = green > 255 ? (byte)255 : (byte)green;
                *(cashColorPointer++) = blue > 255 ? (byte)255 : (byte)blue;
            }
            // The fill loop advanced the pointer, so it is reset to the start of the table before
            // the pixel pass reads from it.
            cashColorPointer = (byte*)p.ToPointer();

            // Chunks here are a fixed parallelValue pixels of the flat buffer. For example, 250000
            // pixels give 2 full chunks plus 1 partial chunk, 3 in all.
            int parallelCount = source.Length / parallelValue;

            if (source.Length % parallelValue != 0)
                parallelCount++;

            var retVal = new byte[source.Length * 3];

            // Pinning keeps the garbage collector from moving retVal while raw pointers write into
            // it. The handle is freed only after Parallel.For returns.
            var retValueAddress = System.Runtime.InteropServices.GCHandle.Alloc(retVal, System.Runtime.InteropServices.GCHandleType.Pinned);

            byte* outPointer = (byte*)retValueAddress.AddrOfPinnedObject().ToPointer();

            System.Threading.Tasks.Parallel.For(0, parallelCount, startIndex =>
              {
                  int count = 0;

                  // Each task keeps its own read and write pointers, so no cursor is shared
                  // between tasks.
                  byte* inPointer = cashColorPointer;

                  // Chunk k starts writing at byte k * parallelValue * 3, directly after the last
                  // pixel of chunk k - 1.
                  byte* out_Pointer = outPointer + startIndex * parallelValue * 3;

                  for (int i = startIndex * parallelValue; i < source.Length && count < parallelValue; count++, i++)
                  {
                      ushort data = source[i];

                      // The ushort value is compared against the double bounds, so min and max
                      // need not be integers.
                      if (data >= maxIntensity)
                      {
                          //Red
                          *(out_Pointer++) = 255;
                          *(out_Pointer++) = 0;
                          *(out_Pointer++) = 0;
                      }
                      else if (data <= minIntensity)
                      {
                          //Blue
                          *(out_Pointer++) = 0;
                          *(out_Pointer++) = 0;
                          *(out_Pointer++) = 255;
                      }
                      else
                      {
                          int index = (int)(data - minIntensity + 0.5);
                          // Points at the table row for this step. The three post-increments then
                          // copy red, green and blue in order.
                          inPointer = cashColorPointer + index * 3;

                          *(out_Pointer++) = *(inPointer++);
                          *(out_Pointer++) = *(inPointer++);
                          *(out_Pointer++) = *(inPointer++);
                      }

                  }
              });

            // Unpinning and freeing happen only after every task has finished writing.
            retValueAddress.Free();

            System.Runtime.InteropServices.Marshal.FreeHGlobal(p);

            return retVal;
        }
    }
}
