/*
 * Computes the maximum, minimum, mean and population standard deviation of a pixel array in one
 * pass. Both public overloads reject a null or empty array. They then hand the values to Compute
 * with the element count, widening ushort input to double first. Compute keeps a running sum and a
 * sum of squares and takes the variance as E[x^2] minus the squared mean.
 */
using System;
using System.Collections.Generic;
using System.Linq;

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
            // Select is lazy, so each ushort is converted while Compute iterates, and no second
            // array is built.
            return Compute(data.Select(value => (double)value), data.Length);
        }

        /// <summary>実数の画素(シェーディングのモデル画像など)の統計値</summary>
        public static MaxMinAveStdv<double> GetMaxMinAveStdv(double[] data)
        {
            if (data == null || data.Length == 0)
            {
                throw new ArgumentException("No pixels.", nameof(data));
            }
            return Compute(data, data.Length);
        }

        private static MaxMinAveStdv<double> Compute(IEnumerable<double> data, int count)
        {
            // Start at the opposite extremes so that a finite first value replaces both.
            double max = double.MinValue;
            double min = double.MaxValue;
            double sum = 0;
            double sumSq = 0;
            foreach (double value in data)
            {
                if (value > max) max = value;
                if (value < min) min = value;
                sum += value;
                sumSq += value * value;
            }
            // For {1, 2, 3}, sum 6 and sumSq 14 give ave 2, variance 14/3 − 4 ≈ 0.667 and StDv ≈
            // 0.816.
            double ave = sum / count;
            // E[x^2] - mean^2 can fall a little below zero by rounding.
            double variance = Math.Max(sumSq / count - ave * ave, 0);
            return new MaxMinAveStdv<double> { Max = max, Min = min, Ave = ave, StDv = Math.Sqrt(variance) };
        }
    }
}
