using System;

namespace Welbetor.LS.ICM.ImageLib.ImageProcessingLib
{
    /// <summary>
    /// 画素値の最大・最小・平均・標準偏差
    /// </summary>
    public class MaxMinAveStdv<T>
    {
        public T Max { get; set; }

        public T Min { get; set; }

        public T Ave { get; set; }

        /// <summary>標準偏差(母集団)</summary>
        public T StDv { get; set; }
    }

    /// <summary>
    /// 画像の統計値の計算。標準偏差は画像のコントラスト(合焦の度合い)の目安になる。
    /// </summary>
    public static class MaxMinAveStdv
    {
        public static MaxMinAveStdv<double> GetMaxMinAveStdv(ushort[] data)
        {
            if (data == null || data.Length == 0)
            {
                throw new ArgumentException("No pixels.", nameof(data));
            }
            ushort max = ushort.MinValue;
            ushort min = ushort.MaxValue;
            double sum = 0;
            double sumSq = 0;
            foreach (ushort value in data)
            {
                if (value > max) max = value;
                if (value < min) min = value;
                sum += value;
                sumSq += (double)value * value;
            }
            double ave = sum / data.Length;
            // E[x^2] - mean^2 can fall a little below zero by rounding.
            double variance = Math.Max(sumSq / data.Length - ave * ave, 0);
            return new MaxMinAveStdv<double> { Max = max, Min = min, Ave = ave, StDv = Math.Sqrt(variance) };
        }
    }
}
