/*
 * Combines same-sized images pixel by pixel. Projection_ushort folds one more image into an
 * accumulator array in place, keeping the larger or the smaller value at each pixel. Calling it
 * once per slice therefore builds a maximum or minimum projection. SumImageProjector starts from a
 * copy of the first image in a 64-bit array and adds later images after subtracting a dark image
 * or a constant dark level. It clamps to 16 bits only when it writes the sum out.
 */
using System;

namespace Welbetor.LS.ICM.ImageLib.ImageProcessingLib
{
    /// <summary>
    /// 画素ごとの投影(同じ大きさの 2 枚の画像)
    /// </summary>
    public static class Projection_ushort
    {
        /// <summary>projected の各画素を、image の画素との大きい方にする(最大値投影)</summary>
        public static void GetMaxmumIntensityProjectedImage2Para(ushort[] projected, ushort[] image)
        {
            // The loop runs over projected.Length, so image must have at least that many pixels.
            for (int i = 0; i < projected.Length; i++)
            {
                if (image[i] > projected[i]) projected[i] = image[i];
            }
        }

        /// <summary>projected の各画素を、image の画素との小さい方にする(最小値投影)</summary>
        public static void GetMinimumIntensityProjectedImage2Para(ushort[] projected, ushort[] image)
        {
            for (int i = 0; i < projected.Length; i++)
            {
                if (image[i] < projected[i]) projected[i] = image[i];
            }
        }
    }

    /// <summary>
    /// 積算画像: 最初の画像に、続く画像から暗画像(または暗レベル)を引いたものを足していく
    /// (背景は 1 枚分だけ残る)。積算は 32bit で持ち、16bit に書き出すときに 65535 で頭打ちにする。
    /// </summary>
    public class SumImageProjector
    {
        private readonly long[] sum;

        public SumImageProjector(ushort[] firstImage)
        {
            this.sum = Array.ConvertAll(firstImage, v => (long)v);
            this.IsCreatedLatestData = false;
        }

        /// <summary>最後に足した画像まで 16bit に書き出したか</summary>
        public bool IsCreatedLatestData { get; private set; }

        public void AddImage(ushort[] image, ushort[] darkImage)
        {
            for (int i = 0; i < this.sum.Length; i++)
            {
                // The ushort operands are promoted to int, so the difference can go negative and
                // is clamped: a pixel of 100 with a dark value of 120 adds 0, not a wrapped value.
                this.sum[i] += Math.Max(image[i] - darkImage[i], 0);
            }
            this.IsCreatedLatestData = false;
        }

        public void AddImage(ushort[] image, int darkOffset)
        {
            for (int i = 0; i < this.sum.Length; i++)
            {
                this.sum[i] += Math.Max(image[i] - darkOffset, 0);
            }
            // Any add marks the written-out copy as stale until SetSumImageToUshort runs again.
            this.IsCreatedLatestData = false;
        }

        public void SetSumImageToUshort(ref ushort[] destination)
        {
            // A missing or wrongly sized buffer is replaced, which is why destination is passed by
            // ref.
            if (destination == null || destination.Length != this.sum.Length)
            {
                destination = new ushort[this.sum.Length];
            }
            for (int i = 0; i < this.sum.Length; i++)
            {
                // A sum of 70000 is written as 65535.
                destination[i] = (ushort)Math.Min(this.sum[i], ushort.MaxValue);
            }
            this.IsCreatedLatestData = true;
        }
    }
}
