using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Welbetor.LS.ICM.Correction
{
    /// <summary>
    /// 16bit 画像をアフィン行列で移す(色収差による像のずれの補正)。
    /// 行列は出力画素 (x, y) から入力画素 (sx, sy) を求める 2 行 3 列:
    /// sx = m[0,0] x + m[0,1] y + m[0,2]、sy = m[1,0] x + m[1,1] y + m[1,2]。
    /// 入力の外になる画素は 0 にする。
    /// </summary>
    public class ImageAffineConvertor
    {
        /// <summary>
        /// 画素の補間方法(Q0: 最も近い画素、Q1: 周囲 4 画素の線形補間)
        /// </summary>
        public enum PixelInterpolationEnum
        {
            Q0,
            Q1,
        }

        /// <summary>
        /// source(width x height)を matrices[index] で移して destination に書く。
        /// </summary>
        public unsafe void Convert(ushort* source, int width, int height, List<double[,]> matrices, int index, ushort* destination, PixelInterpolationEnum interpolation)
        {
            double[,] m = matrices[index];
            // Rows run in parallel and each writes only its own row; source and destination must
            // not overlap and must each hold width x height values.
            Parallel.For(0, height, y =>
            {
                for (int x = 0; x < width; x++)
                {
                    double sx = m[0, 0] * x + m[0, 1] * y + m[0, 2];
                    double sy = m[1, 0] * x + m[1, 1] * y + m[1, 2];
                    destination[y * width + x] = interpolation == PixelInterpolationEnum.Q0
                        ? Nearest(source, width, height, sx, sy)
                        : Bilinear(source, width, height, sx, sy);
                }
            });
        }

        private static unsafe ushort Nearest(ushort* src, int width, int height, double sx, double sy)
        {
            // Math.Round rounds halves to even: 2.5 gives 2 and 3.5 gives 4.
            int ix = (int)Math.Round(sx);
            int iy = (int)Math.Round(sy);
            return ix < 0 || iy < 0 || ix >= width || iy >= height ? (ushort)0 : src[iy * width + ix];
        }

        private static unsafe ushort Bilinear(ushort* src, int width, int height, double sx, double sy)
        {
            // Only the floor is range-checked, so sx in [width-1, width) is kept and x1 then
            // equals x0. For sx = -0.5 Q1 gives 0, while Q0 rounds to 0 and reads pixel 0.
            int x0 = (int)Math.Floor(sx);
            int y0 = (int)Math.Floor(sy);
            if (x0 < 0 || y0 < 0 || x0 >= width || y0 >= height)
            {
                return 0;
            }
            int x1 = Math.Min(x0 + 1, width - 1);
            int y1 = Math.Min(y0 + 1, height - 1);
            // Example: sx = 10.25 gives x0 = 10 and fx = 0.25, so the result is 0.75 of column 10
            // plus 0.25 of column 11.
            double fx = sx - x0;
            double fy = sy - y0;
            double top = src[y0 * width + x0] * (1 - fx) + src[y0 * width + x1] * fx;
            double bottom = src[y1 * width + x0] * (1 - fx) + src[y1 * width + x1] * fx;
            // A weighted mean of ushort values stays within 0..65535, so the cast cannot overflow.
            return (ushort)Math.Round(top * (1 - fy) + bottom * fy);
        }
    }
}
