using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// Software focus, simple method: the points are (Z [um], contrast of the image at that Z);
    /// the answer is the point of highest contrast (the first of equal ones), or NaN when there
    /// are none.
    /// </summary>
    public class SoftFocusAnalysisSimple : List<Point>
    {
        private readonly List<Point> cutOffData = new List<Point>();

        /// <summary>The points left out of the answer (none for this method).</summary>
        public IEnumerable<Point> CutOFFData
        {
            get { return this.cutOffData; }
        }

        public Point GetCenterSimpleMaxValue()
        {
            if (this.Count == 0)
            {
                return new Point(double.NaN, double.NaN);
            }
            Point best = this[0];
            foreach (Point p in this)
            {
                if (p.Y > best.Y)
                {
                    best = p;
                }
            }
            return best;
        }
    }

    /// <summary>
    /// Software focus, curve method: a parabola is fitted (least squares) through the points whose
    /// contrast lies in the upper half of the range (at least the highest point and its two
    /// neighbours in Z); its vertex is the answer. The answer is NaN for fewer than three points,
    /// a curve that opens upward or a vertex outside the scanned Z range.
    /// </summary>
    public class SoftFocusAnalysisAdvance : List<Point>
    {
        /// <summary>Points whose contrast is below min + (max - min) * CutOffRatio are left out.</summary>
        public const double CutOffRatio = 0.5;

        private readonly List<Point> cutOffData = new List<Point>();

        /// <summary>The points the last GetCenter left out of the fit.</summary>
        public IEnumerable<Point> CutOFFData
        {
            get { return this.cutOffData; }
        }

        public new void Clear()
        {
            base.Clear();
            this.cutOffData.Clear();
        }

        /// <param name="inverseMatrix">the fitted coefficients a0, a1, a2 of y = a0 + a1 z + a2 z^2</param>
        /// <param name="inverseMatrixDebugLog">the normal equations and their solution, for the log</param>
        /// <param name="inverseMatrixCoffLog">a2, the curvature (negative for a peak)</param>
        public Point GetCenter(ref double[] inverseMatrix, ref string inverseMatrixDebugLog, ref double inverseMatrixCoffLog)
        {
            Point nan = new Point(double.NaN, double.NaN);
            this.cutOffData.Clear();
            if (this.Count < 3)
            {
                return nan;
            }

            List<Point> sorted = this.OrderBy(p => p.X).ToList();
            int peakIndex = 0;
            for (int i = 1; i < sorted.Count; i++)
            {
                if (sorted[i].Y > sorted[peakIndex].Y)
                {
                    peakIndex = i;
                }
            }
            double minY = sorted.Min(p => p.Y);
            double threshold = minY + (sorted[peakIndex].Y - minY) * CutOffRatio;
            int first = Math.Max(0, Math.Min(peakIndex - 1, sorted.Count - 3));
            var used = new List<Point>();
            for (int i = 0; i < sorted.Count; i++)
            {
                bool isNeighbour = i >= first && i < first + 3;
                if (sorted[i].Y >= threshold || isNeighbour)
                {
                    used.Add(sorted[i]);
                }
                else
                {
                    this.cutOffData.Add(sorted[i]);
                }
            }

            double z0 = sorted[peakIndex].X;
            // Normal equations of the least squares fit: sum(u^(r+c)) a = sum(y u^r).
            var m = new double[3, 4];
            foreach (Point p in used)
            {
                double u = p.X - z0;
                double[] powers = { 1, u, u * u, u * u * u, u * u * u * u };
                for (int r = 0; r < 3; r++)
                {
                    for (int c = 0; c < 3; c++)
                    {
                        m[r, c] += powers[r + c];
                    }
                    m[r, 3] += p.Y * powers[r];
                }
            }
            var log = new StringBuilder();
            for (int r = 0; r < 3; r++)
            {
                log.AppendFormat(CultureInfo.InvariantCulture, "[{0},{1},{2}|{3}]", m[r, 0], m[r, 1], m[r, 2], m[r, 3]);
            }
            double[] a = Solve(m);
            // The fit is made in u = z - z0; the coefficients are handed on in z.
            inverseMatrix = a == null ? null : new[] { a[0] - a[1] * z0 + a[2] * z0 * z0, a[1] - 2 * a[2] * z0, a[2] };
            if (a == null)
            {
                inverseMatrixDebugLog = log.Append(" singular").ToString();
                return nan;
            }
            inverseMatrixDebugLog = log.AppendFormat(CultureInfo.InvariantCulture, " a={0},{1},{2}", a[0], a[1], a[2]).ToString();
            inverseMatrixCoffLog = a[2];
            if (!(a[2] < 0))
            {
                return nan;
            }
            double vertex = -a[1] / (2 * a[2]);
            double z = z0 + vertex;
            if (z < sorted[0].X || z > sorted[sorted.Count - 1].X)
            {
                return nan;
            }
            return new Point(z, a[0] + a[1] * vertex + a[2] * vertex * vertex);
        }

        /// <summary>
        /// Solves the 3x3 system held in m (the fourth column is the right side) by Gaussian
        /// elimination with partial pivoting; null when it is singular.
        /// </summary>
        private static double[] Solve(double[,] m)
        {
            const int n = 3;
            for (int col = 0; col < n; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < n; r++)
                {
                    if (Math.Abs(m[r, col]) > Math.Abs(m[pivot, col]))
                    {
                        pivot = r;
                    }
                }
                if (Math.Abs(m[pivot, col]) < 1e-12)
                {
                    return null;
                }
                for (int c = 0; c <= n; c++)
                {
                    double t = m[col, c];
                    m[col, c] = m[pivot, c];
                    m[pivot, c] = t;
                }
                for (int r = col + 1; r < n; r++)
                {
                    double f = m[r, col] / m[col, col];
                    for (int c = col; c <= n; c++)
                    {
                        m[r, c] -= f * m[col, c];
                    }
                }
            }
            var x = new double[n];
            for (int r = n - 1; r >= 0; r--)
            {
                double s = m[r, n];
                for (int c = r + 1; c < n; c++)
                {
                    s -= m[r, c] * x[c];
                }
                x[r] = s / m[r, r];
            }
            return x;
        }
    }
}
