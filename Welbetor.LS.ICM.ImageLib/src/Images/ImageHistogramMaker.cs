using System.Threading.Tasks;
using System.Collections.Concurrent;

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
            ushort initialMin = min;
            ushort initialMax = max;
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
            foreach (var r in results)
            {
                if (r.Min < min) min = r.Min;
                if (r.Max > max) max = r.Max;
            }
        }
    }
}
