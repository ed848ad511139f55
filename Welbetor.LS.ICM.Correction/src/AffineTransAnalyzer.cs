using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Correction
{
    /// <summary>
    /// What the affine (chromatic shift) calculation works on: the bead images of the base (main)
    /// channel and of the channel to correct (sub), field by field in the same order, each with its
    /// dark and shading image, and how the beads are found and paired.
    /// </summary>
    public class AffineTransParameter
    {
        /// <summary>Where the result is written, as FilePrefix + "_AffineResult.csv"</summary>
        public string WorkFolder { get; set; }

        public string FilePrefix { get; set; }

        /// <summary>Saturation: a bead reaching it is not used</summary>
        public int MaxIntensity { get; set; } = ushort.MaxValue;

        /// <summary>Value of the shading images that stands for 1</summary>
        public int ShadingDivValue { get; set; } = ShadingAnalyzer_Spline.ShadingDivValue;

        /// <summary>Side of the square that opens the bead mask (removes specks smaller than it)</summary>
        public int MorphologyPixel { get; set; }

        /// <summary>Largest distance between a main bead and its sub bead</summary>
        public int PairDistancePixel { get; set; }

        /// <summary>Mean and Mode thresholds: the background level plus this many standard deviations</summary>
        public decimal SelectAreaSigma { get; set; }

        public List<string> MainImagePathList { get; set; } = new List<string>();

        public string MainImageDarkPath { get; set; }

        public string MainImageShadingPath { get; set; }

        public List<string> SubImagePathList { get; set; } = new List<string>();

        public string SubImageDarkPath { get; set; }

        public string SubImageShadingPath { get; set; }

        /// <summary>Ver2: one least-squares fit; RemoveOutlier: refits without the pairs far from the fit</summary>
        public AffineAlgorithm Algorithm { get; set; }

        /// <summary>
        /// Ogma: the between-class variance threshold of the histogram; Mean: the mean plus
        /// SelectAreaSigma standard deviations; ShapeModeAndConnectionMode: the histogram's mode
        /// plus SelectAreaSigma standard deviations
        /// </summary>
        public ThresholdMode ThresholdMode { get; set; }

        /// <summary>Limits of a pair's sub bead area over its main bead area</summary>
        public double PairAreaMinRatio { get; set; } = 0.5;

        public double PairAreaMaxRatio { get; set; } = 2.0;
    }

    /// <summary>Mean and spread of distances (pixels)</summary>
    public class DistanceStatistics
    {
        public double Average { get; set; }

        public double StandardDeviation { get; set; }

        public static DistanceStatistics Of(IList<double> values)
        {
            double average = values.Count == 0 ? 0 : values.Average();
            return new DistanceStatistics
            {
                Average = average,
                StandardDeviation = values.Count == 0 ? 0 : Math.Sqrt(values.Sum(v => (v - average) * (v - average)) / values.Count),
            };
        }
    }

    /// <summary>How the pairs cover the image: a 4 x 4 grid of blocks</summary>
    public class AffineBlockStatistics
    {
        /// <summary>Mean over the blocks holding pairs of each block's mean shift before correction (pixels)</summary>
        public double AverageDifSource { get; set; }

        /// <summary>Share of the blocks that hold pairs</summary>
        public double FillRate { get; set; }
    }

    /// <summary>A bead of the main image and the same bead in the sub image</summary>
    public class BeadPair
    {
        public double MainX { get; set; }
        public double MainY { get; set; }
        public double SubX { get; set; }
        public double SubY { get; set; }
    }

    /// <summary>The calculated parameter (Exception is set when it failed)</summary>
    public class AffineParameterReport
    {
        public AffineTransParameter Parameter { get; set; }

        public Exception Exception { get; set; }

        /// <summary>
        /// 2 x 3 matrix from a pixel of the base channel to the same point in the corrected
        /// channel's image (the form the geometric correction takes)
        /// </summary>
        public double[,] AffineParameter { get; set; } = { { 1, 0, 0 }, { 0, 1, 0 } };

        public List<BeadPair> Pairs { get; set; } = new List<BeadPair>();

        public int ImageWidth { get; set; }

        public int ImageHeight { get; set; }

        /// <summary>Distance of the pairs before correction</summary>
        public DistanceStatistics SubAndMainSTA { get; set; } = new DistanceStatistics();

        /// <summary>Distance of the pairs after the base bead is moved by the parameter</summary>
        public DistanceStatistics MoveAndMainSTA { get; set; } = new DistanceStatistics();

        public AffineBlockStatistics BlockStatistics { get; set; } = new AffineBlockStatistics();
    }

    /// <summary>
    /// Affine calculation from bead images: in each field both images are corrected with their
    /// dark and shading images, the beads are found (threshold, opening, connected regions) and
    /// their intensity centroids paired (nearest within PairDistancePixel, both ways, areas alike);
    /// the pairs of all fields give the least-squares affine parameter.
    /// </summary>
    public class AffineTransAnalyzer
    {
        private const int Minimum_Pairs = 3;
        private const int Block_Count = 4;

        public AffineParameterReport Analyze(AffineTransParameter param)
        {
            var report = new AffineParameterReport { Parameter = param };
            try
            {
                if (param.MainImagePathList.Count == 0 || param.MainImagePathList.Count != param.SubImagePathList.Count)
                {
                    throw new InvalidOperationException("The base and the corrected channel have not the same number of images (" + param.MainImagePathList.Count + ", " + param.SubImagePathList.Count + ").");
                }
                for (int i = 0; i < param.MainImagePathList.Count; i++)
                {
                    var main = Load(param.MainImagePathList[i], param.MainImageDarkPath, param.MainImageShadingPath, param.ShadingDivValue, out var mainRaw);
                    var sub = Load(param.SubImagePathList[i], param.SubImageDarkPath, param.SubImageShadingPath, param.ShadingDivValue, out var subRaw);
                    report.ImageWidth = mainRaw.Width;
                    report.ImageHeight = mainRaw.Height;
                    var mainBeads = FindBeads(main, mainRaw, param);
                    var subBeads = FindBeads(sub, subRaw, param);
                    report.Pairs.AddRange(Pair(mainBeads, subBeads, param));
                }
                if (report.Pairs.Count < Minimum_Pairs)
                {
                    throw new InvalidOperationException("Not enough bead pairs were found (" + report.Pairs.Count + ", " + Minimum_Pairs + " needed).");
                }

                var pairs = report.Pairs;
                var matrix = Fit(pairs);
                if (param.Algorithm == AffineAlgorithm.RemoveOutlier)
                {
                    for (int round = 0; round < 5; round++)
                    {
                        var residuals = pairs.Select(p => Residual(matrix, p)).ToList();
                        var statistics = DistanceStatistics.Of(residuals);
                        var kept = pairs.Where((p, k) => residuals[k] <= statistics.Average + 2 * statistics.StandardDeviation).ToList();
                        if (kept.Count == pairs.Count || kept.Count < Minimum_Pairs)
                        {
                            break;
                        }
                        pairs = kept;
                        matrix = Fit(pairs);
                    }
                    report.Pairs = pairs;
                }
                report.AffineParameter = matrix;
                report.SubAndMainSTA = DistanceStatistics.Of(pairs.Select(p => Math.Sqrt((p.SubX - p.MainX) * (p.SubX - p.MainX) + (p.SubY - p.MainY) * (p.SubY - p.MainY))).ToList());
                report.MoveAndMainSTA = DistanceStatistics.Of(pairs.Select(p => Residual(matrix, p)).ToList());
                report.BlockStatistics = Blocks(pairs, report.ImageWidth, report.ImageHeight);
            }
            catch (Exception ex)
            {
                report.Exception = ex;
            }
            return report;
        }

        /// <summary>Writes the parameter, the statistics and the pairs as WorkFolder\FilePrefix_AffineResult.csv.</summary>
        public void WriteResult(AffineParameterReport report)
        {
            var m = report.AffineParameter;
            var text = new StringBuilder();
            Func<double, string> f = v => v.ToString("R", CultureInfo.InvariantCulture);
            text.AppendLine("Result," + (report.Exception == null ? "OK" : report.Exception.Message.Replace(',', ' ')));
            text.AppendLine("Matrix," + string.Join(",", new[] { m[0, 0], m[0, 1], m[0, 2], m[1, 0], m[1, 1], m[1, 2] }.Select(f)));
            text.AppendLine("Before," + f(report.SubAndMainSTA.Average) + "," + f(report.SubAndMainSTA.StandardDeviation));
            text.AppendLine("After," + f(report.MoveAndMainSTA.Average) + "," + f(report.MoveAndMainSTA.StandardDeviation));
            text.AppendLine("FillRate," + f(report.BlockStatistics.FillRate));
            text.AppendLine("MainX,MainY,SubX,SubY");
            foreach (var p in report.Pairs)
            {
                text.AppendLine(f(p.MainX) + "," + f(p.MainY) + "," + f(p.SubX) + "," + f(p.SubY));
            }
            Directory.CreateDirectory(report.Parameter.WorkFolder);
            File.WriteAllText(Path.Combine(report.Parameter.WorkFolder, report.Parameter.FilePrefix + "_AffineResult.csv"), text.ToString());
        }

        private class Bead
        {
            public double X;
            public double Y;
            public int Area;
        }

        /// <summary>(image - dark) / (shading / ShadingDivValue); no dark or shading image: none taken</summary>
        private static double[] Load(string path, string darkPath, string shadingPath, int shadingDivValue, out YCVImage raw)
        {
            raw = YCVImageLoader.LoadFromStandardTiffFile(new FileInfo(path));
            var dark = string.IsNullOrEmpty(darkPath) ? null : YCVImageLoader.LoadFromStandardTiffFile(new FileInfo(darkPath));
            var shading = string.IsNullOrEmpty(shadingPath) ? null : YCVImageLoader.LoadFromStandardTiffFile(new FileInfo(shadingPath));
            var image = new double[raw.data.Length];
            for (int i = 0; i < image.Length; i++)
            {
                double value = raw.data[i] - (dark == null ? 0 : dark.data[i]);
                double gain = shading == null || shading.data[i] == 0 ? 1 : (double)shading.data[i] / shadingDivValue;
                image[i] = Math.Max(0, value) / gain;
            }
            return image;
        }

        private static List<Bead> FindBeads(double[] image, YCVImage raw, AffineTransParameter param)
        {
            int width = raw.Width, height = raw.Height;
            double threshold = Threshold(image, param);
            var mask = image.Select(v => v > threshold).ToArray();
            if (param.MorphologyPixel > 1)
            {
                int radius = param.MorphologyPixel / 2;
                mask = Dilate(Erode(mask, width, height, radius), width, height, radius);
            }

            var beads = new List<Bead>();
            var seen = new bool[mask.Length];
            var stack = new Stack<int>();
            for (int start = 0; start < mask.Length; start++)
            {
                if (!mask[start] || seen[start])
                {
                    continue;
                }
                double sum = 0, sumX = 0, sumY = 0;
                int area = 0;
                bool saturated = false;
                seen[start] = true;
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int i = stack.Pop();
                    int x = i % width, y = i / width;
                    sum += image[i];
                    sumX += image[i] * x;
                    sumY += image[i] * y;
                    area++;
                    saturated |= raw.data[i] >= param.MaxIntensity;
                    foreach (int n in new[] { x > 0 ? i - 1 : -1, x < width - 1 ? i + 1 : -1, y > 0 ? i - width : -1, y < height - 1 ? i + width : -1 })
                    {
                        if (n >= 0 && mask[n] && !seen[n])
                        {
                            seen[n] = true;
                            stack.Push(n);
                        }
                    }
                }
                if (!saturated && sum > 0)
                {
                    beads.Add(new Bead { X = sumX / sum, Y = sumY / sum, Area = area });
                }
            }
            return beads;
        }

        private static double Threshold(double[] image, AffineTransParameter param)
        {
            double mean = image.Average();
            double deviation = Math.Sqrt(image.Sum(v => (v - mean) * (v - mean)) / image.Length);
            double max = image.Max();
            const int bins = 256;
            var histogram = new int[bins];
            foreach (var v in image)
            {
                histogram[max > 0 ? Math.Min(bins - 1, (int)(v / max * bins)) : 0]++;
            }
            Func<int, double> level = bin => (bin + 0.5) * max / bins;
            switch (param.ThresholdMode)
            {
                case ThresholdMode.Mean:
                    return mean + (double)param.SelectAreaSigma * deviation;
                case ThresholdMode.ShapeModeAndConnectionMode:
                    int mode = Array.IndexOf(histogram, histogram.Max());
                    return level(mode) + (double)param.SelectAreaSigma * deviation;
                default:
                    // The level that best separates the histogram into two classes.
                    double total = image.Length, sumAll = 0;
                    for (int b = 0; b < bins; b++)
                    {
                        sumAll += b * (double)histogram[b];
                    }
                    double weightBelow = 0, sumBelow = 0, best = -1;
                    int bestBin = 0;
                    for (int b = 0; b < bins; b++)
                    {
                        weightBelow += histogram[b];
                        if (weightBelow == 0 || weightBelow == total)
                        {
                            continue;
                        }
                        sumBelow += b * (double)histogram[b];
                        double meanBelow = sumBelow / weightBelow, meanAbove = (sumAll - sumBelow) / (total - weightBelow);
                        double between = weightBelow * (total - weightBelow) * (meanBelow - meanAbove) * (meanBelow - meanAbove);
                        if (between > best)
                        {
                            best = between;
                            bestBin = b;
                        }
                    }
                    return (bestBin + 1) * max / bins;
            }
        }

        private static bool[] Erode(bool[] mask, int width, int height, int radius)
        {
            return Morphology(mask, width, height, radius, true);
        }

        private static bool[] Dilate(bool[] mask, int width, int height, int radius)
        {
            return Morphology(mask, width, height, radius, false);
        }

        /// <summary>Square erosion (all set within radius) or dilation (any set), rows then columns</summary>
        private static bool[] Morphology(bool[] mask, int width, int height, int radius, bool isErosion)
        {
            var rows = new bool[mask.Length];
            var result = new bool[mask.Length];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    bool value = isErosion;
                    for (int k = Math.Max(0, x - radius); k <= Math.Min(width - 1, x + radius); k++)
                    {
                        value = isErosion ? value && mask[y * width + k] : value || mask[y * width + k];
                    }
                    rows[y * width + x] = value;
                }
            }
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    bool value = isErosion;
                    for (int k = Math.Max(0, y - radius); k <= Math.Min(height - 1, y + radius); k++)
                    {
                        value = isErosion ? value && rows[k * width + x] : value || rows[k * width + x];
                    }
                    result[y * width + x] = value;
                }
            }
            return result;
        }

        /// <summary>Each main bead with its nearest sub bead when that one's nearest main bead is it too</summary>
        private static IEnumerable<BeadPair> Pair(List<Bead> mainBeads, List<Bead> subBeads, AffineTransParameter param)
        {
            Func<Bead, Bead, double> distance = (a, b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
            foreach (var main in mainBeads)
            {
                var sub = subBeads.OrderBy(b => distance(main, b)).FirstOrDefault();
                if (sub == null || distance(main, sub) > param.PairDistancePixel)
                {
                    continue;
                }
                if (mainBeads.OrderBy(b => distance(sub, b)).First() != main)
                {
                    continue;
                }
                double ratio = (double)sub.Area / main.Area;
                if (ratio < param.PairAreaMinRatio || ratio > param.PairAreaMaxRatio)
                {
                    continue;
                }
                yield return new BeadPair { MainX = main.X, MainY = main.Y, SubX = sub.X, SubY = sub.Y };
            }
        }

        /// <summary>Least squares: sub = A (main, 1), one row of A for X and one for Y</summary>
        private static double[,] Fit(List<BeadPair> pairs)
        {
            var normal = new double[3, 3];
            var rightX = new double[3];
            var rightY = new double[3];
            foreach (var p in pairs)
            {
                var v = new[] { p.MainX, p.MainY, 1 };
                for (int r = 0; r < 3; r++)
                {
                    for (int c = 0; c < 3; c++)
                    {
                        normal[r, c] += v[r] * v[c];
                    }
                    rightX[r] += v[r] * p.SubX;
                    rightY[r] += v[r] * p.SubY;
                }
            }
            var rowX = Solve(normal, rightX);
            var rowY = Solve(normal, rightY);
            return new double[,] { { rowX[0], rowX[1], rowX[2] }, { rowY[0], rowY[1], rowY[2] } };
        }

        /// <summary>3 x 3 system by Gaussian elimination with pivoting</summary>
        private static double[] Solve(double[,] matrix, double[] right)
        {
            var a = (double[,])matrix.Clone();
            var b = (double[])right.Clone();
            for (int col = 0; col < 3; col++)
            {
                int pivot = Enumerable.Range(col, 3 - col).OrderByDescending(r => Math.Abs(a[r, col])).First();
                if (Math.Abs(a[pivot, col]) < 1e-12)
                {
                    throw new InvalidOperationException("The bead pairs do not span the image (they lie on one line).");
                }
                for (int c = 0; c < 3; c++)
                {
                    double t = a[col, c]; a[col, c] = a[pivot, c]; a[pivot, c] = t;
                }
                double tb = b[col]; b[col] = b[pivot]; b[pivot] = tb;
                for (int r = 0; r < 3; r++)
                {
                    if (r == col)
                    {
                        continue;
                    }
                    double factor = a[r, col] / a[col, col];
                    for (int c = col; c < 3; c++)
                    {
                        a[r, c] -= factor * a[col, c];
                    }
                    b[r] -= factor * b[col];
                }
            }
            return new[] { b[0] / a[0, 0], b[1] / a[1, 1], b[2] / a[2, 2] };
        }

        private static double Residual(double[,] m, BeadPair p)
        {
            double x = m[0, 0] * p.MainX + m[0, 1] * p.MainY + m[0, 2];
            double y = m[1, 0] * p.MainX + m[1, 1] * p.MainY + m[1, 2];
            return Math.Sqrt((x - p.SubX) * (x - p.SubX) + (y - p.SubY) * (y - p.SubY));
        }

        private static AffineBlockStatistics Blocks(List<BeadPair> pairs, int width, int height)
        {
            var shifts = pairs.GroupBy(p => Math.Min(Block_Count - 1, (int)(p.MainX * Block_Count / width)) * Block_Count + Math.Min(Block_Count - 1, (int)(p.MainY * Block_Count / height)))
                .Select(block => block.Average(p => Math.Sqrt((p.SubX - p.MainX) * (p.SubX - p.MainX) + (p.SubY - p.MainY) * (p.SubY - p.MainY))))
                .ToList();
            return new AffineBlockStatistics
            {
                FillRate = (double)shifts.Count / (Block_Count * Block_Count),
                AverageDifSource = shifts.Count == 0 ? 0 : shifts.Average(),
            };
        }
    }

    /// <summary>How the geometry parameter file names an observation method and a filter</summary>
    public static class GeometryParameterUtil
    {
        /// <summary>(camera number of the image splitter, method name with "_CSU" when it goes through the CSU)</summary>
        public static Tuple<int, string> GetMethodInfo(MethodType method, int imageSpliterIndex, bool useCSU)
        {
            return Tuple.Create(imageSpliterIndex, method + (useCSU ? "_CSU" : ""));
        }

        /// <summary>(position in its filter wheel, name)</summary>
        public static Tuple<int, string> GetEmissionInfo(EmissionFilter emission)
        {
            return Tuple.Create(emission.FilterWheelPosition, emission.Name);
        }
    }
}
