/*
 * Estimates a magnification factor from a grayscale image of a tick pattern inside a rectangle.
 * Calc reads the pixel columns at the rectangle's left and right edges and picks an Otsu threshold
 * from the left column. It labels the dark runs in each column and uses their centroids to find
 * the pattern's tilt. It then measures the tilted span from the first to the last run in each
 * column between the edges, divides it by the nominal span of the ticks, and averages the results.
 * Calc_old instead compares each gap between neighbouring runs at the two edge columns with one
 * tick distance.
 */
using System;
using System.Linq;
using System.Windows;
using Welbetor.LS.ICM.ImageLib.Images;

namespace Welbetor.LS.ICM.AdjustmentTool.Model
{
    public static class MagnificationCalculator
    {
        public static double Calc(double mag, double OneTickDistance_um, double cameraPixelsize_um, YCVImage ycvImage, Rect rect)
        {
            // Pixels are read from a row-major buffer as data[x + Width * y]. Rows top to Bottom-1
            // form each column, and the column at x = Right itself is read.
            var left = (int)rect.Left;
            var right = (int)rect.Right;
            var top = (int)rect.Top;
            var dataCount = (int)rect.Bottom - top;

            // まずは画像の左右の端のデータを取得
            var leftData = new int[dataCount];
            var rightData = new int[dataCount];
            for (var i = 0; i < dataCount; i++) leftData[i] = ycvImage.data[left + ycvImage.Width * (top + i)];
            for (var i = 0; i < dataCount; i++) rightData[i] = ycvImage.data[right + ycvImage.Width * (top + i)];

            // 次に、二値化のための輝度値を求める
            var thresh = CalcThresh(leftData);

            // 交差点数をカウント
            var leftLabel = BinarizeAndLabeling(leftData, thresh);
            var rightLabel = BinarizeAndLabeling(rightData, thresh);
            // The largest label equals the number of dark runs, because labels are numbered 1, 2,
            // 3 in order.
            var crossPointCount = leftLabel.Max();
            if (crossPointCount != rightLabel.Max()) throw new Exception();

            // 念の為数を確認
            if (crossPointCount < 3 || rightLabel.Max() < 3) throw new Exception();
            // Both columns must start and end bright, so no run is cut off by the rectangle's top
            // or bottom edge.
            if (leftLabel[0] != 0 || leftLabel[leftLabel.Count() - 1] != 0 ||
                rightLabel[0] != 0 || rightLabel[rightLabel.Count() - 1] != 0)
                throw new Exception();

            // 各交差点の中央点を求める
            var leftCentro = CalcCentro(leftLabel, crossPointCount, top);
            var rightCentro = CalcCentro(rightLabel, crossPointCount, top);

            // 向きを求める
            var theta = CalcTheta(left, leftCentro, right, rightCentro, leftCentro.Count());

            // The first and last runs are crossPointCount - 1 ticks apart. For example, 5 runs at
            // 10 um per tick give a nominal 40 um.
            var OneTickDistance_um2 = OneTickDistance_um * (crossPointCount - 1);
            var resultMonitor = new System.Collections.Generic.List<double>();

            // Columns left to right-1 are scanned. A column whose run count differs from the edges
            // yields null and is skipped, and if every column is skipped, Average throws on the
            // empty list.
            for (var x = 0; x < (right - left); x++)
            {
                var oneTickData = new int[dataCount];
                for (var i = 0; i < dataCount; i++) oneTickData[i] = ycvImage.data[left + x + ycvImage.Width * (top + i)];
                var value = CalcCorrectionValue(oneTickData, thresh, crossPointCount, theta, cameraPixelsize_um, mag,
                    top);
                if (value.HasValue) resultMonitor.Add(value.Value / OneTickDistance_um2);
            }

            return resultMonitor.Average();
        }

        /// <summary>
        /// Converts the pixel span between the first and last run centroids to micrometres.
        /// Multiplying by cos(theta) turns the vertical span into the distance across the tilted
        /// lines, and dividing by mag refers it to the object side. For example, a 400 px span with
        /// theta 0, 2 um pixels and mag 20 gives 40 um.
        /// </summary>
        public static double? CalcCorrectionValue(int[] line, int thresh, int crossPointCount, double theta,
            double cameraPixelSize_um, double mag, int startPointY)
        {
            var label = BinarizeAndLabeling(line, thresh);
            if (crossPointCount != label.Max()) return null;

            var centro = CalcCentro(label, crossPointCount, startPointY);

            return (centro[centro.Count() - 1] - centro[0]) * Math.Cos(theta) * cameraPixelSize_um / mag;
        }

        /// <summary>
        /// Otsu's method: walking up the histogram, omega is the share of pixels at or below i and
        /// mu is their probability-weighted sum of values. (m_T*omega - mu)^2 / (omega*(1-omega))
        /// is the between-class variance, and stopping before i_max keeps omega below 1.
        /// </summary>
        private static int CalcThresh(int[] line)
        {
            var dataCount = line.Count();
            // Pixel values must lie in 0..65535 to index the histogram.
            var historgram = new int[65536];
            for (var i = 0; i < dataCount; i++) historgram[line[i]]++;

            var i_min = line.Min();
            var i_max = line.Max();
            var m_T = line.Average();
            var omega = 0.0;
            var mu = 0.0;
            var max_sigma2 = 0.0;

            // If all values are equal, the loop never runs and the threshold is that value, so no
            // pixel counts as dark.
            var thresh = i_max;
            for (var i = i_min; i < i_max; i++)
            {
                if (historgram[i] == 0) continue;
                var p_i = (double)historgram[i] / dataCount;
                omega += p_i;
                mu += p_i * i;

                var x = m_T * omega - mu;
                var sigma2 = x * x / (omega * (1.0 - omega));
                if (max_sigma2 < sigma2)
                {
                    max_sigma2 = sigma2;
                    // i + 1 is stored so that pixels at or below the best i count as dark under
                    // the strict < test. For {10,10,50,50}, i = 10 gives omega 0.5, mu 5, variance
                    // 400 and threshold 11.
                    thresh = i + 1;
                }
            }

            return thresh;
        }

        /// <summary>
        /// Pixels below thresh get the number of their dark run, and brighter pixels get 0. The
        /// counter advances only on the first bright pixel after a run, so {90,10,10,90,10,90} with
        /// thresh 50 gives {0,1,1,0,2,0}.
        /// </summary>
        private static int[] BinarizeAndLabeling(int[] line, int thresh)
        {
            var dataCount = line.Count();
            var label = new int[line.Count()];
            var counter = 1;

            for (var i = 0; i < dataCount; i++)
                if (line[i] < thresh)
                {
                    label[i] = counter;
                }
                else
                {
                    label[i] = 0;
                    if (i != 0 && label[i - 1] != 0) counter++;
                }

            return label;
        }

        /// <summary>
        /// Each centroid is the mean absolute row (starty + index) of the pixels labelled n+1.
        /// Callers pass the maximum label as centroCount, so every label is present and count is
        /// not zero.
        /// </summary>
        private static double[] CalcCentro(int[] label, int centroCount, int starty)
        {
            var result = new double[centroCount];
            for (var n = 0; n < centroCount; n++)
            {
                double point = 0;
                var count = 0;
                for (var i = 0; i < label.Count(); i++)
                    if (label[i] == n + 1)
                    {
                        point += starty + i;
                        ++count;
                    }

                result[n] = point / count;
            }

            return result;
        }

        private static double CalcTheta(double x1, double[] y1, double x2, double[] y2, int dataCount)
        {
            var thetaArray = new double[dataCount];

            // Each matching pair of centroids gives a slope across the columns, atan turns that
            // slope into a tilt angle, and the angles are averaged over all runs.
            for (var i = 0; i < dataCount; ++i) thetaArray[i] = Math.Atan((y1[i] - y2[i]) / (x1 - x2));

            return thetaArray.Average();
        }

        public static double Calc_old(double mag, double OneTickDistance_um, double cameraPixelsize_um, YCVImage ycvImage, Rect rect)
        {
            var left = (int)rect.Left;
            var right = (int)rect.Right;
            var top = (int)rect.Top;
            var dataCount = (int)rect.Bottom - top;

            // まずは画像の左右の端のデータを取得
            var leftData = new int[dataCount];
            var rightData = new int[dataCount];
            for (var i = 0; i < dataCount; i++) leftData[i] = ycvImage.data[left + ycvImage.Width * (top + i)];
            for (var i = 0; i < dataCount; i++) rightData[i] = ycvImage.data[right + ycvImage.Width * (top + i)];

            // 次に、二値化のための輝度値を求める
            var thresh = CalcThresh(leftData);

            // 交差点数をカウント
            var leftLabel = BinarizeAndLabeling(leftData, thresh);
            var rightLabel = BinarizeAndLabeling(rightData, thresh);
            var crossPointCount = leftLabel.Max();
            if (crossPointCount != rightLabel.Max()) throw new Exception();

            // 念の為数を確認
            if (crossPointCount < 3 || rightLabel.Max() < 3) throw new Exception();
            if (leftLabel[0] != 0 || leftLabel[leftLabel.Count() - 1] != 0 ||
                rightLabel[0] != 0 || rightLabel[rightLabel.Count() - 1] != 0)
                throw new Exception();

            // 各交差点の中央点を求める
            var leftCentro = CalcCentro(leftLabel, crossPointCount, top);
            var rightCentro = CalcCentro(rightLabel, crossPointCount, top);

            // 向きを求める
            var theta = CalcTheta(left, leftCentro, right, rightCentro, leftCentro.Count());

            // Here each ratio is the nominal tick distance over a measured gap between
            // neighbouring runs, and the left and right column averages are weighted equally.
            var value = OneTickDistance_um;
            var correctLeft = new double[crossPointCount - 1];
            var correctRight = new double[crossPointCount - 1];

            for (var i = 0; i < correctLeft.Count(); ++i)
            {
                var correctValue = (leftCentro[i + 1] - leftCentro[i]) * Math.Cos(theta) * cameraPixelsize_um / mag;

                correctLeft[i] = value / correctValue;

                var correctValue2 = (rightCentro[i + 1] - rightCentro[i]) * Math.Cos(theta) * cameraPixelsize_um / mag;

                correctRight[i] = value / correctValue2;
            }

            return (correctLeft.Average() + correctRight.Average()) / 2;
        }
    }
}
