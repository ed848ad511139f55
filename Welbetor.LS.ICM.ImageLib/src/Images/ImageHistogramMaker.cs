/*
 * Counts pixel values into a 65536-bin Histogram, finds the minimum and maximum serially or in
 * parallel, and turns a range of a Histogram into a polyline for drawing. The min/max helpers only
 * widen the caller's starting min and max, so those starting values are the result when no pixel
 * goes beyond them.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media;

namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// 画素値の分布を求める
    /// </summary>
    public static class ImageHistogramMaker
    {
        /// <summary>
        /// 画素値の分布を求める
        /// </summary>
        public static Histogram CreateHistogram(ushort[] data)
        {
            // There is one bin per possible ushort value, so every pixel indexes a bin without a
            // range check; an empty array gives all-zero counts.
            var counts = new int[ushort.MaxValue + 1];
            foreach (ushort value in data)
            {
                counts[value]++;
            }
            return new Histogram(counts);
        }

        /// <summary>
        /// data[start] から length 個の画素値で min と max を更新する
        /// </summary>
        public static void CalcMinMax(ushort[] data, int start, int length, ref ushort min, ref ushort max)
        {
            // start + length must not pass the end of data.
            for (int i = start; i < start + length; i++)
            {
                if (data[i] < min) min = data[i];
                if (data[i] > max) max = data[i];
            }
        }

        /// <summary>
        /// 画素値の最小値と最大値を並列に求める。min と max は初期値から更新する
        /// (全体を求めるには min に 65535、max に 0 を渡す)。
        /// </summary>
        public static void CalcMinMaxAsParallel(ushort[] data, ref ushort min, ref ushort max)
        {
            var results = new ConcurrentBag<(ushort Min, ushort Max)>();
            // ref parameters cannot be captured in a lambda, so the starting values are copied
            // into locals.
            ushort initialMin = min;
            ushort initialMax = max;
            // Partitioner.Create splits the index range into chunks; each chunk keeps its own
            // extremes and adds them to the concurrent bag, so the loop body needs no lock.
            Parallel.ForEach(Partitioner.Create(0, data.Length), range =>
            {
                ushort localMin = initialMin;
                ushort localMax = initialMax;
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    if (data[i] < localMin) localMin = data[i];
                    if (data[i] > localMax) localMax = data[i];
                }
                results.Add((localMin, localMax));
            });
            // The bag's order is unspecified, which does not matter when taking a minimum and a
            // maximum.
            foreach (var r in results)
            {
                if (r.Min < min) min = r.Min;
                if (r.Max > max) max = r.Max;
            }
        }

        /// <summary>
        /// 表示するヒストグラムの元の分布(画素値ごとの数)。uiWidth はヒストグラムを描く幅[pixel]で、
        /// 描くときに MakeHistogramPlotPoints がその幅にまとめるので、数えるのは画素値ごと。
        /// </summary>
        public static Histogram MakeUIHistogram(ushort[] data, int uiWidth)
        {
            return CreateHistogram(data);
        }

        /// <summary>
        /// ヒストグラムの rangeMin から rangeMax までを幅 width、高さ height の枠に描く点の列。
        /// 横の 1 画素に入る画素値の数を足し、いちばん多い列が枠の上端に届く。左下の (0, height) から
        /// 始まり右下の (width, height) で終わる。ヒストグラムが無いか幅が 0 なら空。
        /// </summary>
        public static PointCollection MakeHistogramPlotPoints(Histogram histogram, int width, int height, int rangeMin, int rangeMax)
        {
            var points = new PointCollection();
            if (histogram == null || width <= 0)
            {
                return points;
            }
            // Swapped bounds are put in order, and the range is clamped to the bins that exist.
            int min = Math.Max(0, Math.Min(rangeMin, rangeMax));
            int max = Math.Min(histogram.Data.Length - 1, Math.Max(rangeMin, rangeMax));
            // A range of 0..65535 at width 256 gives 256 values per column, so value 300 falls in
            // column 1.
            double valuesPerColumn = (max - min + 1) / (double)width;
            var columns = new long[width];
            for (int value = min; value <= max; value++)
            {
                // Clamping keeps floating-point rounding from producing column = width.
                int column = Math.Min(width - 1, (int)((value - min) / valuesPerColumn));
                columns[column] += histogram.Data[value];
            }
            long peak = 0;
            foreach (long count in columns)
            {
                peak = Math.Max(peak, count);
            }
            points.Add(new Point(0, height));
            for (int x = 0; x < width; x++)
            {
                // Y grows downward: the peak column reaches y 0 and empty columns stay at height,
                // and with no counts at all the line lies along the bottom.
                double y = peak == 0 ? height : height - height * (double)columns[x] / peak;
                points.Add(new Point(x, y));
            }
            points.Add(new Point(width, height));
            return points;
        }
    }
}
