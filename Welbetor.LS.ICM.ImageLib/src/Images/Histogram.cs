/*
 * Derives summary values from a 16-bit pixel-count array: the lowest and highest values that
 * occur, and a mean ± 3σ band clamped into that range, all computed from the counts rather than
 * from the pixels.
 */
using System;

namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// 16bit 画像の画素値の分布
    /// </summary>
    public class Histogram
    {
        /// <summary>
        /// 画素値ごとの画素数(添字が画素値、長さ 65536)
        /// </summary>
        public int[] Data { get; }

        /// <summary>最小の画素値</summary>
        public int Min { get; }

        /// <summary>最大の画素値</summary>
        public int Max { get; }

        /// <summary>平均 - 3σ(Min より小さくならない)</summary>
        public int Minσ { get; }

        /// <summary>平均 + 3σ(Max より大きくならない)</summary>
        public int Maxσ { get; }

        /// <summary>
        /// 画素値ごとの画素数から作る
        /// </summary>
        public Histogram(int[] data)
        {
            Data = data;
            long count = 0;
            double sum = 0;
            // -1 marks that no occupied bin has been seen yet; an all-zero array leaves Min, Max,
            // Minσ and Maxσ all at 0.
            int min = -1;
            int max = 0;
            for (int value = 0; value < data.Length; value++)
            {
                if (data[value] == 0)
                {
                    continue;
                }
                if (min < 0)
                {
                    min = value;
                }
                max = value;
                count += data[value];
                sum += (double)value * data[value];
            }
            Min = Math.Max(0, min);
            Max = max;
            if (count == 0)
            {
                return;
            }
            double mean = sum / count;
            double variance = 0;
            // Bins outside Min..Max are empty, so the variance loop can skip them.
            for (int value = Min; value <= Max; value++)
            {
                variance += data[value] * (value - mean) * (value - mean);
            }
            double sigma3 = 3 * Math.Sqrt(variance / count);
            // With 10 pixels at 100 and 10 at 200, the mean is 150 and σ is 50, so the band 0..300
            // is clamped to 100..200.
            Minσ = Math.Max(Min, (int)Math.Round(mean - sigma3));
            Maxσ = Math.Min(Max, (int)Math.Round(mean + sigma3));
        }
    }
}
