/*
 * Computes a pair of contrast limits (a lower and an upper pixel value) for one or more images
 * held in unmanaged memory, either as 16-bit unsigned or as 32-bit float pixels. The public
 * overloads turn IntPtrs or single pointers into pointer arrays and feed one core method per pixel
 * type. That core method derives tail fractions from a color, builds per-image sampling
 * parameters, calls a private routine that samples every (skipCount+1)-th pixel, and then widens
 * and clamps the result. The 16-bit routine counts samples into a 65536-bin histogram and walks in
 * from both ends, or uses an Otsu threshold for the lower limit; the float routine partly sorts
 * the samples and reads two ranks. All members are static, and the only mutable shared value is
 * the public weight array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.ImageLib.ImageProcessingLib;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public partial class AdjustmentOfContrast
    {

        /// <summary>
        /// Sampling settings for one image; the core methods build one per image, all with the same
        /// size values.
        /// </summary>
        class HistParameter
        {
            /// <summary>
            /// The sampling loops step by skipCount + 1, so 0 means every pixel is counted.
            /// </summary>
            public int skipCount;   // 読み飛ばし数;
            public int width;       // 画像の幅
            public int height;      // 画像の高さ
            public int stride;      // 画像のストライド
        }

        /// <summary>
        /// Red, green and blue weights that CalcHistgramRatio applies to a non-gray color; the
        /// array is public and writable, so changing it changes every later ratio.
        /// </summary>
        public static double[] colorRatio = { 0.50955, 1, 0.19516 };
        /// <summary>
        /// Both defaults are divided by the color ratio before use, so a weaker color ratio cuts a
        /// larger share of pixels from each end.
        /// </summary>
        static double defaultOffsetMinPer = 0.0001;     // ヒストグラム下限％
        static double defaultOffsetMaxPer = 0.0001;     // ヒストグラム上限％

        #region " Methods "

        #region " 符号なし整数版 "

        /// <summary>
        /// Chooses how the 16-bit path finds the lower limit: Skip walks up the cumulative
        /// histogram to the minPerPix fraction, and Otsu takes the Otsu threshold over bins
        /// 0..maxValue. The upper limit uses the same downward walk in both modes.
        /// </summary>
        public enum Mode
        {
            Skip,
            Otsu,
        }

        /// <summary>
        /// 画像格納メモリから、コントラスト値を返します。
        /// 画像データは、符号なし整数(short型)である必要があります。
        /// Thresholdによる、画素のマスク可否は不可能です。
        /// </summary>
        /// <param name="image"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="stride"></param>
        /// <param name="minMode"></param>
        /// <returns></returns>
        public unsafe static int[] GetContrastValueU16(IntPtr image, int width, int height, int stride, Mode minMode = Mode.Skip)
        {
            // Wraps the single buffer in a one-element pointer array and uses gray (ratio 1) with
            // a minimum range of 128.
            return GetContrastValue((UInt16*[])new UInt16*[] { (UInt16*)image.ToPointer() }, width, height, stride, Colors.Gray, 128, minMode);
        }

        /// <summary>
        /// 画像格納メモリから、コントラスト値を返します。
        /// 画像データは、符号なし整数(short型)である必要があります。
        /// Thresholdによる、画素のマスク可否は不可能です。
        /// </summary>
        /// <param name="image"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="stride"></param>
        /// <param name="minMode"></param>
        /// <returns></returns>
        public static int[] GetContrastValueU16(IntPtr[] image, int width, int height, int stride, Mode minMode = Mode.Skip)
        {
            // Same defaults as the single-buffer form (gray, minimum range 128), forwarded to the
            // array overload that converts the handles.
            return GetContrastValueU16(image, width, height, stride, Colors.Gray, 128, minMode);
        }


        /// <summary>
        /// 画像格納メモリから、コントラスト値を返します。
        /// 画像データは、符号なし整数(short型)である必要があります。
        /// Thresholdによる、画素のマスク可否は不可能です。
        /// </summary>
        /// <param name="image"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="stride"></param>
        /// <param name="color"></param>
        /// <param name="minRange"></param>
        /// <param name="minMode"></param>
        /// <returns></returns>
        public unsafe static int[] GetContrastValueU16(IntPtr image, int width, int height, int stride, Color color, int minRange, Mode minMode = Mode.Skip)
        {
            // The buffer must hold UInt16 pixels laid out in rows of stride bytes for the whole
            // height.
            return GetContrastValue((UInt16*[])new UInt16*[] { (UInt16*)image.ToPointer() }, width, height, stride, color, minRange, minMode);
        }

        /// <summary>
        /// 画像格納メモリから、コントラスト値を返します。
        /// 画像データは、符号なし整数(short型)である必要があります。
        /// Thresholdによる、画素のマスク可否は不可能です。
        /// </summary>
        /// <param name="image"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="stride"></param>
        /// <param name="color"></param>
        /// <param name="minRange"></param>
        /// <param name="minMode"></param>
        /// <returns></returns>
        public unsafe static int[] GetContrastValueU16(IntPtr[] image, int width, int height, int stride, Color color, int minRange, Mode minMode = Mode.Skip)
        {
            // Only raw pointers are kept, so the memory behind each IntPtr must stay allocated and
            // unmoved until the call returns.
            UInt16*[] imageList = new UInt16*[image.Length];
            for (int i = 0; i < image.Length; i++)
            {
                imageList[i] = (UInt16*)image[i].ToPointer();
            }
            return GetContrastValue(imageList, width, height, stride, color, minRange, minMode);
        }

        /// <summary>
        /// 画像格納メモリから、コントラスト値を返します。
        /// 画像データは、符号なし整数(short型)である必要があります。
        /// Thresholdによる、画素のマスク可否は不可能です。
        /// </summary>
        /// <param name="image"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="stride"></param>
        /// <param name="minMode"></param>
        /// <returns></returns>
        public unsafe static int[] GetContrastValue(UInt16* image, int width, int height, int stride, Mode minMode = Mode.Skip)
        {
            // Pointer form of the default overload: gray and a minimum range of 128.
            return GetContrastValue(new UInt16*[] { image }, width, height, stride, Colors.Gray, 128, minMode);
        }

        /// <summary>
        /// 画像格納メモリから、コントラスト値を返します。
        /// 画像データは、符号なし整数(short型)である必要があります。
        /// Thresholdによる、画素のマスク可否は不可能です。
        /// </summary>
        /// <param name="image"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="stride"></param>
        /// <param name="color"></param>
        /// <param name="minRange"></param>
        /// <param name="minMode"></param>
        /// <returns></returns>
        public unsafe static int[] GetContrastValue(UInt16* image, int width, int height, int stride, Color color, int minRange, Mode minMode = Mode.Skip)
        {
            return GetContrastValue(new UInt16*[] { image }, width, height, stride, color, minRange, minMode);
        }


        /// <summary>
        /// 画像格納メモリから、コントラスト値を返します。
        /// 画像データは、符号なし整数(short型)である必要があります。
        /// Thresholdによる、画素のマスク可否は不可能です。
        /// </summary>
        /// <param name="image"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="stride"></param>
        /// <param name="color"></param>
        /// <param name="minRange"></param>
        /// <param name="minMode"></param>
        /// <returns></returns>
        public unsafe static int[] GetContrastValue(UInt16*[] image, int width, int height, int stride, Color color, int minRange, Mode minMode = Mode.Skip)
        {
            // This local hides the static colorRatio array inside the method; from here on the
            // name means the scalar ratio in (0, 1].
            double colorRatio = CalcHistgramRatio(color);
            // Gray gives ratio 1, so 0.0001 of the samples are cut at each end. Color (0,0,1)
            // gives a ratio of about 0.000765, a lower fraction of about 0.131, and an upper
            // fraction of about 0.869, which the next line but one raises to 0.9.
            double minPerPix = defaultOffsetMinPer / colorRatio;
            minPerPix = minPerPix > 0.2 ? 0.2 : minPerPix;
            // maxPerPix is the fraction kept below the upper limit, so the upper walk cuts 1 -
            // maxPerPix of the samples from the top.
            double maxPerPix = 1 - defaultOffsetMaxPer / colorRatio;
            maxPerPix = maxPerPix < 0.9 ? 0.9 : maxPerPix;
            // ヒスグラム計算パラメータ
            var histParamList = new List<HistParameter>();
            // Every image gets identical width, height and stride, so all buffers in the array
            // must share one layout.
            for (int i = 0; i < image.Length; i++)
            {
                // skipCount keeps roughly 250000 samples per image. For 2048 x 2048 it is 4194304
                // / 250000 = 16, so every 17th pixel is read; below 250000 pixels it is 0 and
                // every pixel is read.
                var histParam = new HistParameter
                {
                    skipCount = (width * height) / 250000,
                    width = width,
                    height = height,
                    stride = stride,
                };
                histParamList.Add(histParam);
            }
            // ヒストグラムを元にコントラスト値を取得する
            int maxValue;
            // Returns {lower, upper} as histogram bin indexes, which are pixel values.
            int[] contrast = GetContrastValue(image, histParamList, minPerPix, maxPerPix, out maxValue, minMode);
            // コントラスト値の範囲が、最低差分以下かどうか
            int difference = contrast[1] - contrast[0];
            // Widens a narrow range to minRange, splitting the extra width around the current
            // limits where possible.
            if (difference < minRange)
            {
                // 最低差分になるように、コントラスト値を増やす
                int addRange = minRange - difference;
                // rangeStart is how far the lower limit moves down. Example {1000, 1050} with
                // minRange 128: addRange 78, lower moves 39 and upper moves 39, giving {961,
                // 1089}. Near zero, {10, 20} moves the lower limit only by 10, giving {0, 128}.
                int rangeStart = (contrast[0] - (addRange) / 2 > 0) ? (addRange / 2) : contrast[0];
                // If the upper limit would pass 65535, the excess moves to the lower side. Example
                // {65500, 65520}: rangeStart 54 grows by 39 to 93, giving {65407, 65535}.
                if (contrast[1] + addRange - rangeStart > UInt16.MaxValue)
                {
                    rangeStart += contrast[1] + addRange - rangeStart - UInt16.MaxValue;
                }
                contrast[0] -= rangeStart;
                contrast[1] += addRange - rangeStart;
            }
            // 設定範囲を超えた場合は、設定範囲に修正する
            if (contrast[0] < 0)
            {
                // The widening already keeps both limits in 0..65535; these clamps bound the
                // returned pair regardless.
                contrast[0] = 0;
            }
            if (contrast[1] > UInt16.MaxValue)
            {
                contrast[1] = UInt16.MaxValue;
            }
            return contrast;
        }

        /// <summary>
        /// 画像のヒストグラムから、コントラスト値(下限と上限の画素値)を返します。
        /// 全画像を、各画像の skipCount 画素おきに一つのヒストグラムに数え、上限は上から (1 - maxPerPix) の割合、
        /// 下限は下から minPerPix の割合の画素値(Otsu の時は判別分析法のしきい値)にします。maxValue は最大の画素値です。
        /// </summary>
        private unsafe static int[] GetContrastValue(UInt16*[] imageList, List<HistParameter> histParamList, double minPerPix, double maxPerPix, out int maxValue, Mode minMode)
        {
            // With no images, both limits and maxValue are 0.
            if (imageList.Length == 0)
            {
                maxValue = 0;
                return new int[2];
            }

            // One bin per possible UInt16 value, so any sampled pixel indexes a valid bin; samples
            // from all images share this single histogram.
            uint[] hist = new uint[UInt16.MaxValue + 1];
            int countPix = 0;
            for (int i = 0; i < imageList.Length; i++)
            {
                HistParameter param = histParamList[i];
                int pixelCount = param.width * param.height;
                // p walks a flattened pixel index. For width 100 and skipCount 16, p = 0, 17, 34,
                // … and p = 170 reads row 1, column 70.
                for (int p = 0; p < pixelCount; p += param.skipCount + 1)
                {
                    // The stride is in bytes, so the row offset is added to a byte pointer before
                    // the result is reinterpreted as UInt16.
                    UInt16* row = (UInt16*)((byte*)imageList[i] + (p / param.width) * param.stride);
                    hist[row[p % param.width]]++;
                    countPix++;
                }
            }

            // Highest non-empty bin, or 0 if every bin is empty; the upper walk starts here and
            // Otsu only looks at bins up to it.
            maxValue = hist.Length - 1;
            while (maxValue > 0 && hist[maxValue] == 0)
            {
                maxValue--;
            }

            fixed (uint* histPointer = hist)
            {
                // The histogram array is pinned by fixed only for these two calls, which read it
                // through the raw pointer.
                int min = minMode == Mode.Otsu ? Otsu(histPointer, maxValue + 1) : GetMinContrastU16(minPerPix, histPointer, countPix);
                int max = GetMaxContrastU16(maxPerPix, histPointer, countPix, maxValue);
                return new int[] { min, max };
            }
        }

        /// <summary>
        /// 最小ヒストグラム値を取得する
        /// </summary>
        /// <param name="minPerPix"></param>
        /// <param name="hist"></param>
        /// <param name="countPix"></param>
        /// <returns></returns>
        private unsafe static int GetMinContrastU16(double minPerPix, uint* hist, int countPix)
        {
            // Walks up from bin 0 until the running count reaches the threshold and returns that
            // bin. With 246724 samples and minPerPix 0.0001 the threshold is about 24.7, so the
            // result is the first bin at which 25 or more samples have been counted.
            int i = 0;                              // 最小値取得のインデックス
            // minPerPix is at most 0.2, so the threshold never exceeds countPix and the walk stops
            // within the histogram; a threshold of 0 returns bin 0 at once.
            double threHist = countPix * minPerPix; // ピクセル数 * minのPercent値
            uint curHist = hist[i];                 // 現在の積算値

            // 指定のPercent値を超えるまで繰り返す
            while (threHist > curHist)
            {
                i++;                                // インデックスを加算
                curHist += hist[i];                 // 積算値に加算
            }

            return i;
        }

        /// <summary>
        /// 最大ヒストグラム値を取得する
        /// </summary>
        /// <param name="maxPerPix"></param>
        /// <param name="hist"></param>
        /// <param name="countPix"></param>
        /// <param name="maxValue"></param>
        /// <returns></returns>
        private unsafe static int GetMaxContrastU16(double maxPerPix, uint* hist, int countPix, int maxValue)
        {
            // Mirror of GetMinContrastU16: starts at the highest non-empty bin and walks down
            // until the count from the top reaches countPix * (1 - maxPerPix).
            int i = maxValue;                           // 最大値取得のインデックス
            // With gray this is about 0.0001 of the samples, so for 246724 samples the walk stops
            // once at least 25 samples lie at or above the bin.
            double threHist = countPix * (1 - maxPerPix); // ピクセル数 * (1 - maxのPercent値)
            uint curHist = hist[i];                     // 現在の積算値

            // 指定のPercent値を超えるまで繰り返す
            while (threHist > curHist)
            {
                i--;                                    // インデックスを減算
                curHist += hist[i];                     // 積算値に加算
            }

            return i;
        }
        #endregion

        #region " 単精度浮動小数点数 "

        /// <summary>
        /// 画像格納メモリから、コントラスト値を返します。
        /// 画像データは、単精度浮動小数点数(single型)である必要があります。
        /// Thresholdによる、画素のマスク可否は不可能です。
        /// </summary>
        /// <param name="image"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="stride"></param>
        /// <returns></returns>
        public unsafe static float[] GetContrastValueF32(IntPtr image, int width, int height, int stride)
        {
            // Float counterpart of the default 16-bit overload: gray and a minimum range of 128.
            return GetContrastValue_F32(new float*[] { (float*)image.ToPointer() }, width, height, stride, Colors.Gray, 128);
        }

        /// <summary>
        /// 画像格納メモリから、コントラスト値を返します。
        /// 画像データは、単精度浮動小数点数(single型)である必要があります。
        /// Thresholdによる、画素のマスク可否は不可能です。
        /// </summary>
        /// <param name="image"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="stride"></param>
        /// <returns></returns>
        public static float[] GetContrastValueF32(IntPtr[] image, int width, int height, int stride)
        {
            // Forwards to the array overload that turns each IntPtr into a float pointer.
            return GetContrastValueF32(image, width, height, stride, Colors.Gray, 128);
        }

        /// <summary>
        /// 画像格納メモリから、コントラスト値を返します。
        /// 画像データは、単精度浮動小数点数(single型)である必要があります。
        /// Thresholdによる、画素のマスク可否は不可能です。
        /// </summary>
        /// <param name="image"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="stride"></param>
        /// <param name="color"></param>
        /// <param name="minRange"></param>
        /// <returns></returns>
        public unsafe static float[] GetContrastValueF32(IntPtr image, int width, int height, int stride, Color color, int minRange)
        {
            return GetContrastValue_F32(new float*[] { (float*)image.ToPointer() }, width, height, stride, color, minRange);
        }

        /// <summary>
        /// 画像格納メモリから、コントラスト値を返します。
        /// 画像データは、単精度浮動小数点数(single型)である必要があります。
        /// Thresholdによる、画素のマスク可否は不可能です。
        /// </summary>
        /// <param name="image"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="stride"></param>
        /// <param name="color"></param>
        /// <param name="minRange"></param>
        /// <returns></returns>
        public static unsafe float[] GetContrastValueF32(IntPtr[] image, int width, int height, int stride, Color color, int minRange)
        {
            // As in the 16-bit form, the buffers behind the IntPtrs must stay valid until the call
            // returns.
            float*[] imageList = new float*[image.Length];
            for (int i = 0; i < image.Length; i++)
            {
                imageList[i] = (float*)image[i].ToPointer();
            }
            return GetContrastValue_F32(imageList, width, height, stride, color, minRange);
        }

        /// <summary>
        /// 画像格納メモリから、コントラスト値を返します。
        /// 画像データは、単精度浮動小数点数(single型)である必要があります。
        /// Thresholdによる、画素のマスク可否は不可能です。
        /// </summary>
        /// <param name="image"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="stride"></param>
        /// <returns></returns>
        public unsafe static float[] GetContrastValue_F32(float* image, int width, int height, int stride)
        {
            // Pointer form of the default float overload.
            return GetContrastValue_F32(new float*[] { image }, width, height, stride, Colors.Gray, 128);
        }

        /// <summary>
        /// 画像格納メモリから、コントラスト値を返します。
        /// 画像データは、単精度浮動小数点数(single型)である必要があります。
        /// Thresholdによる、画素のマスク可否は不可能です。
        /// </summary>
        /// <param name="image"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="stride"></param>
        /// <param name="color"></param>
        /// <param name="minRange"></param>
        /// <returns></returns>
        public unsafe static float[] GetContrastValue_F32(float* image, int width, int height, int stride, Color color, int minRange)
        {
            return GetContrastValue_F32(new float*[] { image }, width, height, stride, color, minRange);
        }


        /// <summary>
        /// 画像格納メモリから、コントラスト値を返します。
        /// 画像データは、単精度浮動小数点数(single型)である必要があります。
        /// Thresholdによる、画素のマスク可否は不可能です。
        /// </summary>
        /// <param name="image"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="stride"></param>
        /// <param name="color"></param>
        /// <param name="minRange"></param>
        /// <returns></returns>
        public unsafe static float[] GetContrastValue_F32(float*[] image, int width, int height, int stride, Color color, int minRange)
        {
            // Same tail fractions as the 16-bit path; the local again hides the static weight
            // array.
            double colorRatio = CalcHistgramRatio(color);
            double minPerPix = defaultOffsetMinPer / colorRatio;
            minPerPix = minPerPix > 0.2 ? 0.2 : minPerPix;
            double maxPerPix = 1 - defaultOffsetMaxPer / colorRatio;
            maxPerPix = maxPerPix < 0.9 ? 0.9 : maxPerPix;

            // ヒスグラム計算パラメータ
            var histParamList = new List<HistParameter>();
            for (int i = 0; i < image.Length; i++)
            {
                var histParam = new HistParameter
                {
                    skipCount = (width * height) / 250000,
                    width = width,
                    height = height,
                    stride = stride,
                };
                histParamList.Add(histParam);
            }

            // ヒストグラムを元にコントラスト値を取得する
            float maxValue;
            // Returns {lower, upper} as sample values read at two ranks of the sample list.
            float[] contrast = GetContrastValue_F32(image, histParamList, minPerPix, maxPerPix, out maxValue);

            // 返還したコントラスト値をfloat型の範囲内でおさめる
            for (int i = 0; i < contrast.Length; i++)
			{
                // NaN becomes 0 and infinities become the finite float extremes, so the
                // subtraction below works on finite values.
                if (Single.IsNaN(contrast[i]))
                {
                    // nanを0にする
                    contrast[i] = 0;
                }
                else if (Single.IsNegativeInfinity(contrast[i]))
                {
                    // -Infinityをfloat.minValueにする
                    contrast[i] = float.MinValue;
                }
                else if (Single.IsPositiveInfinity(contrast[i]))
                {
                    // +Infinityをfloat.maxValueにする
                    contrast[i] = float.MaxValue;
                }
			}


            // コントラスト値の範囲が、最低差分以下かどうか
            float difference = contrast[1] - contrast[0];
            // Only the upper limit moves here. Example {0.2, 0.5} with minRange 128 gives {0.2,
            // 128.2}.
            if (difference < minRange)
            {
                // 最低差分になるように、コントラスト値を増やす
                float addRange = minRange - difference;
                contrast[1] += addRange;
            }
            // 設定範囲を超えた場合は、設定範囲に修正する
            if (contrast[1] > float.MaxValue)
            {
                contrast[1] = float.MaxValue;
            }
            return contrast;
        }

        /// <summary>
        /// コントラスト値を計算する（float）
        /// </summary>
        /// <param name="imageList"></param>
        /// <param name="histParamList"></param>
        /// <param name="minPerPix"></param>
        /// <param name="maxPerPix"></param>
        /// <param name="maxValue"></param>
        /// <returns></returns>
        private unsafe static float[] GetContrastValue_F32(float*[] imageList, List<HistParameter> histParamList, double minPerPix, double maxPerPix, out float maxValue)
        {
            // With no images, both limits and maxValue are 0.
            if (imageList.Length == 0)
            {
                maxValue = 0;
                return new float[2];
            }

            maxValue = Single.MinValue;
            // The pixel count comes from the first entry and is used for every image; the public
            // overload gives all entries the same size.
            int pixelCount = histParamList[0].width * histParamList[0].height;
            List<float> hist = new List<float>();
            for (int i = 0; i < imageList.Length; i++)
            {
                // Same sampling pattern as the 16-bit path, but the samples are kept in a list
                // instead of being counted into bins.
                int skipCount = histParamList[i].skipCount + 1;
                int rowWidth = histParamList[i].width;
                for (int p = 0; p < pixelCount; p += skipCount)
                {
                    // p is a pixel position; each row starts at row * stride bytes.
                    byte* row = (byte*)imageList[i] + (long)(p / rowWidth) * histParamList[i].stride;
                    hist.Add(((float*)row)[p % rowWidth]);
                }
            }
            // Rank of the lower limit, rounded down. With 10001 samples and the gray fraction it
            // is 1.
            int minEnd = (int)((hist.Count - 1) * minPerPix);
            // Rank of the upper limit, rounded to the nearest index. With 10001 samples it is
            // (int)(9999.5) = 9999.
            int maxEnd = (int)((hist.Count - 1) * maxPerPix + 0.5);
            // Sorts only the parts of the list that contain minEnd or maxEnd, which is cheaper
            // than sorting all the samples.
            QSortRange(ref hist, 0, hist.Count - 1, minEnd, maxEnd);
            // maxValue takes the last element of the list after the partial sort.
            maxValue = hist.Last();
            float minValue = hist[minEnd];
            float maxValueToMinPix = hist[maxEnd];
            return new float[] { minValue, maxValueToMinPix };
        }

        /// <summary>
        /// ヒストグラムの比率を算出する
        /// </summary>
        /// <param name="color"></param>
        /// <returns></returns>
        private static double CalcHistgramRatio(Color color)
        {
            // グレー色はコントラスト値算出用のアルファ値考慮しない
            if (color.R == color.G && color.R == color.B)
            {
                // For gray, including black and white, the tail fractions are the plain defaults.
                return 1;
            }
            // コントラスト値算出用のアルファ値を考慮する
            double rRatio = color.R / 255.0 * colorRatio[0];
            double gRatio = color.G / 255.0 * colorRatio[1];
            double bRatio = color.B / 255.0 * colorRatio[2];
            double ratio = rRatio + gRatio + bRatio;
            // Capped at 1; pure green reaches 1 and is treated like gray.
            return (1 <= ratio) ? 1 : ratio;
        }
        #endregion

        /// <summary>
        /// 判別分析法(Otsu method)にて、しきい値を算出する。
        /// </summary>
        /// <param name="data">ヒストグラムを示す配列</param>
        /// <param name="dataLength">配列の長さ</param>
        /// <returns>しきい値の配列・インデックス</returns>
        unsafe static int Otsu(UInt32* data, int dataLength)
        {
            // m0 is the sum of value times count and n0 is the total count over bins
            // 0..dataLength-1.
            double m0 = 0.0;
            double n0 = 0.0;

            // 全画素の画素値の総和、全画素数を算出する。
            for (int i = 0; i < dataLength; i++)
            {
                // The long cast keeps the product from overflowing for large counts.
                m0 += i * (long)data[i];
                n0 += data[i];
            }

            long m1 = 0;
            // Bin 0 starts the lower class; its value weight is 0, so m1 can start at 0.
            double n1 = (long)data[0];

            double cb = 0.0;
            double max_x = 0.0;
            int t = 0;

            // ループの最初と最後で分母が0になる可能性があるため、計算を省略する。
            for (int i = 1; i < dataLength - 1; i++)
            {
                // 頻度が0の画素値はスキップ
                if (data[i] == 0)
                {
                    // An empty bin leaves both classes unchanged, so its score would repeat the
                    // previous one.
                    continue;
                }

                // 累積値を算出する
                m1 += i * data[i];
                // m1 and n1 now hold the value sum and count of bins 0..i, the lower class.
                n1 += data[i];

                // 分散を算出する（2クラス分散）
                double d = n1 * (n0 - n1);
                // Both classes must be non-empty; otherwise the score is set to 0.
                if (d != 0)
                {
                    // cb equals the between-class variance for threshold i, computed from
                    // unnormalized counts: ((n1/n0)·m0 − m1)² / (n1·(n0 − n1)).
                    double n = (n1 / n0) * m0 - m1;
                    cb = (n * n) / d;
                }
                else
                {
                    cb = 0.0;
                }

                // 分散が最大になるしきい値を切り出す
                if (cb >= max_x)
                {
                    // Because ties use >=, an equal score at a higher bin replaces the earlier
                    // one.
                    max_x = cb;
                    t = i;
                }
            }

            // Returns 0 when dataLength is 2 or less, since the loop then does not run.
            return t;
        }
        #endregion

        #region " ソートメソッド "

        /// <summary>
        /// 分割クイックソート
        /// ・分割した左右の部分ソートする。
        ///   分割したいポイントから端(左側の場合、x[0],右側の場合、x[最後の値])まで
        ///   ソート開始した場合、rangeStart<minEnd && !(LeftPtr - 1 <  minEnd)の条件を満たさないため、
        ///   終了させる。
        ///   これにより、maxEndインデックス位置にすでにソートしたい要素があらわれる。
        ///   逆にminEndインデックスの左側はまだソートされていない為、ソートをかける。
        /// 注意)この処理はソート結果が前回のソート要素になる場合、同じ処理回数をまわり、ソート時間がかかるため注意。
        /// 
        ///  取得インデックスが端に近づく過程で同じ値が多い場合、
        ///  ソートを開始してしまい、極端に処理速度が遅延ことになる。
        /// </summary>
        /// <param name="x">ソートする配列データ</param>
        /// <param name="rangeStart">開始位置</param>
        /// <param name="rangeEnd">終了位置</param>
        /// <param name="minEndPix">取得最小インデックス</param>
        /// <param name="maxEndPix">取得最大インデックス</param>
        private static void QSortRange(ref List<float> x, int rangeStart, int rangeEnd, int minEndPix, int maxEndPix)
        {
            // Quicksortの左右のポインタを退避してコード見やすく
            int LeftPtr = rangeStart;
            // Hoare-style partition around the middle element; afterwards everything left of
            // LeftPtr is at most the pivot and everything right of RightPtr is at least the pivot.
            int RightPtr = rangeEnd;

            // 真ん中の値をピボット値とする
            float pivot = x[(rangeStart + rangeEnd) / 2];

            /* XがピボットよりX以下時の正しい値を出すために、
             * 左側と右側でピポットの値以上、以下の値のときに探す
             * 数字を繰り返して左右を調整する
             */
            while (true)
            {
                // 左側 Xがピボット値の箇所で止まる
                while (x[LeftPtr] < pivot)
                {
                    // Stops at the first element not less than the pivot; the pivot itself always
                    // stops the scan.
                    LeftPtr++;
                }

                // 右側 Xがピボット値の箇所で止まる
                while (pivot < x[RightPtr])
                {
                    RightPtr--;
                }

                // XLeftポインタとX右ポインタが逆転していたらここでクイックソート終了
                if (LeftPtr >= RightPtr)
                {
                    // When the pointers meet or cross, the range is split into [rangeStart,
                    // LeftPtr-1] and [RightPtr+1, rangeEnd].
                    break;
                }

                // ここに来ているのはXLeftポインタがピボット以上でストップ
                //                 XRightポインタがピボット以下でストップ
                //                 ということなので、ここで両者を交換する。
                Swap(x, LeftPtr, RightPtr);
                // Both pointers move past the swapped pair so the scans continue from new
                // positions.
                LeftPtr++;
                RightPtr--;
            }

            /* 右と左でトータルのソートが可能になったら、途中でストップしている左右の値を
             * ピボット値の真後ろで切って、ピボットで切った残りの左右を再帰的にソートしさらに分割する
             */

            // ピボットで分割した左部分の範囲において、maxかminインデックスがある場合true
            bool isLeftMin = ((rangeStart <= minEndPix) && !(LeftPtr - 1 < minEndPix));
            // A part is only sorted further if it contains one of the two wanted ranks, so the
            // values at minEndPix and maxEndPix end up where a full ascending sort would place
            // them.
            bool isLeftMax = ((rangeStart <= maxEndPix) && !(LeftPtr - 1 < maxEndPix));
            // Parts of a single element are already in place and are not visited.
            if ((rangeStart < LeftPtr - 1) && (isLeftMin || isLeftMax))
            {
                QSortRange(ref x, rangeStart, LeftPtr - 1, minEndPix, maxEndPix);
            }

            // ピボットで分割した右部分の範囲において、maxかminインデックスがある場合true
            bool isRightMin = ((RightPtr + 1 <= minEndPix) && !(rangeEnd < minEndPix));
            // The same rank test is applied to the right part.
            bool isRightMax = ((RightPtr + 1 <= maxEndPix) && !(rangeEnd < maxEndPix));
            // Recursion depth grows with the number of unbalanced splits, which is what the
            // summary warns about for many equal values.
            if ((RightPtr + 1 < rangeEnd) && (isRightMin || isRightMax))
            {
                QSortRange(ref x, RightPtr + 1, rangeEnd, minEndPix, maxEndPix);
            }
        }

        /// <summary>
        /// 要素値を入れ替える
        /// </summary>
        /// <param name="x">対象データ</param>
        /// <param name="i">対象インデックス</param>
        /// <param name="j">対象インデックス</param>
        private static void Swap(List<float> x, int i, int j)
        {
            float tmp = x[i];
            x[i] = x[j];
            x[j] = tmp;
        }


        #endregion
    }
}
