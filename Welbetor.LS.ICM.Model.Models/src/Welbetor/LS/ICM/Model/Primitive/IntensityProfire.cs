/*
 * Holds a Z profile as a list of points and finds its highest point, along with the width around
 * that point where Y stays at or above halfway between the lowest and highest Y. GetMaxAndRange
 * works on a copy sorted by X, so the list's own order is left as it is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Welbetor.LS.ICM.Model.Primitive
{
    /// <summary>
    /// Z 方向の輝度のばらつきの変化(X: Z 位置[um]、Y: その位置の画像の輝度の標準偏差)。
    /// 試料の Z サーチが Z の低い順に詰め、Z プロファイルの画面が描く。
    /// </summary>
    public class IntensityProfire : List<Point>
    {
        /// <summary>
        /// Y が最大の点(焦点の合った位置)と、その点を含んで Y が最小値と最大値の中間以上である Z の幅
        /// (半値幅)を返す。点が無ければ NaN の点と NaN の幅。
        /// </summary>
        public Point GetMaxAndRange(out double range)
        {
            range = double.NaN;
            if (this.Count == 0)
            {
                return new Point(double.NaN, double.NaN);
            }

            List<Point> points = this.OrderBy(p => p.X).ToList();
            int peakIndex = 0;
            for (int i = 1; i < points.Count; i++)
            {
                // The strict comparison keeps the lowest-X point when several share the top Y.
                if (points[i].Y > points[peakIndex].Y)
                {
                    peakIndex = i;
                }
            }

            // Example: with X 0..4 and Y 1,3,5,4,1, the peak is at index 2 and half is (5+1)/2 =
            // 3. The walk extends to index 1 and index 3, so range is 3-1 = 2 and (2,5) is
            // returned. A single point gives a range of 0.
            double half = (points[peakIndex].Y + points.Min(p => p.Y)) / 2;
            int lower = peakIndex;
            while (lower > 0 && points[lower - 1].Y >= half)
            {
                lower--;
            }
            int upper = peakIndex;
            while (upper < points.Count - 1 && points[upper + 1].Y >= half)
            {
                upper++;
            }
            range = points[upper].X - points[lower].X;
            return points[peakIndex];
        }
    }
}
