/*
 * Runs the flat-field (spline shading) and affine calibration analyzers on synthetic bead TIFFs
 * written into a new temporary folder for each test instance; Dispose deletes the folder and its
 * contents. Write fills a YCVImage row by row from a function of (x, y), rounds each value and
 * saves the image uncompressed. Beads puts 2 by 2 bright squares every 6 pixels. Each test first
 * checks a successful result against the known input, then gives an input that must be refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using Correction;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;

namespace ICM.Tests.Correction
{
    public class CalibrationAnalyzerTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "icm-calibration-" + Guid.NewGuid().ToString("N"));

        public CalibrationAnalyzerTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string Write(string name, int width, int height, Func<int, int, double> value)
        {
            var image = new YCVImage(width, height);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Pixel (x, y) sits at y * width + x. The value functions used here stay
                    // between 100 and 4200, inside the ushort range.
                    image.data[y * width + x] = (ushort)Math.Round(value(x, y));
                }
            }
            string path = Path.Combine(folder, name);
            YCVImageWriter.SaveTiffImage(image, path, null, TiffCompressOption.None);
            return path;
        }

        /// <summary>Beads on a 6-pixel grid, 2 pixels across, at x0, y0</summary>
        private static double Beads(int x, int y, double x0, double y0)
        {
            // C# % keeps the sign of the dividend, so an offset such as x - x0 = -1 gives -1, and
            // adding 6 maps it to 5, keeping the grid periodic left of x0. For example, x = 7 with
            // x0 = 1 gives dx = 0, a bead pixel, and x = 3 gives dx = 2, background.
            double dx = (x - x0) % 6, dy = (y - y0) % 6;
            dx = dx < 0 ? dx + 6 : dx;
            dy = dy < 0 ? dy + 6 : dy;
            return dx < 2 && dy < 2 ? 4000 : 0;
        }

        [Fact]
        public void FlatField_TheSplineSurfaceFollowsTheIllumination_AndBeadsTooLargeAreRefused()
        {
            // Beads under an illumination falling off to 60 % at the corners, on a dark of 100.
            const int width = 96, height = 64;
            // The falloff is quadratic: 1 at the centre (47.5, 31.5), 0.8 at the middle of each
            // edge where one squared term is 1, and 0.6 at the corners where both are 1.
            Func<int, int, double> illumination = (x, y) => 1 - 0.4 * (Math.Pow((x - 47.5) / 47.5, 2) + Math.Pow((y - 31.5) / 31.5, 2)) / 2;
            string light = Write("MIP.tif", width, height, (x, y) => 100 + Beads(x, y, 0, 0) * illumination(x, y));
            string dark = Write("Dark.tif", width, height, (x, y) => 100);
            var param = new ShadingCalcParameter_Spline(Path.Combine(folder, "none.xml"))
            {
                LightFilePath = light, DarkFilePath = dark, OutputFolder = folder, FilePrefix = "SC_Test",
                Magnification = 10, CameraPixel_um = 6.5M, BeadsDiameter_um = 3.25M,
            };
            var analyzer = new ShadingAnalyzer_Spline();

            var output = analyzer.Execute(param, false);
            Assert.Equal("", output.Error);
            analyzer.WriteShadingResult(output);
            var shading = YCVImageLoader.LoadFromStandardTiffFile(new FileInfo(Path.Combine(folder, "SC_Test.tif")));
            // The brightest shading pixel equals ShadingDivValue, so each sample divided by it
            // must match the illumination within 0.05. For example, (48, 5) expects about 1 - 0.4
            // * (0.0001 + 0.708) / 2 ≈ 0.86.
            Assert.Equal(ShadingAnalyzer_Spline.ShadingDivValue, shading.data.Max());
            foreach (var (x, y) in new[] { (48, 32), (10, 10), (85, 55), (48, 5) })
            {
                Assert.InRange(shading.data[y * width + x] / (double)ShadingAnalyzer_Spline.ShadingDivValue, illumination(x, y) - 0.05, illumination(x, y) + 0.05);
            }
            Assert.Contains("min/max", new ShadingRepoter().GetShadingEvaluationStatisticsReport_Spline(output));

            param.BeadsDiameter_um = 30;
            // A bead diameter ten times the first makes Execute return an error that starts with
            // overMaskSizeLimit, instead of a result.
            Assert.StartsWith(ShadingAnalyzer_Spline.overMaskSizeLimit, analyzer.Execute(param, false).Error);
        }

        [Fact]
        public void Affine_TheShiftOfTheSecondChannelsBeadsIsFound_AndImagesWithoutBeadsFail()
        {
            const int width = 90, height = 60;
            var param = new AffineTransParameter
            {
                WorkFolder = folder, FilePrefix = "Lens_A_B", MorphologyPixel = 1, PairDistancePixel = 3, SelectAreaSigma = 1,
                MainImagePathList = { Write("Main.tif", width, height, (x, y) => 200 + Beads(x, y, 1, 1)) },
                SubImagePathList = { Write("Sub.tif", width, height, (x, y) => 200 + Beads(x, y, 2, 0)) },
                Algorithm = AffineAlgorithm.RemoveOutlier, ThresholdMode = ThresholdMode.Mean,
            };
            var analyzer = new AffineTransAnalyzer();

            var report = analyzer.Analyze(param);
            Assert.Null(report.Exception);
            // The sub beads sit at offset (2, 0) and the main beads at (1, 1). The fit must
            // therefore give unit scale and translations of +1 and -1, checked to 3 and 2
            // decimals.
            Assert.Equal(1, report.AffineParameter[0, 0], 3);
            Assert.Equal(1, report.AffineParameter[0, 2], 2);
            Assert.Equal(-1, report.AffineParameter[1, 2], 2);
            // After the transform the moved beads nearly coincide with the main ones, with an
            // average below 0.01. The untransformed offset, √2 ≈ 1.41 pixels, is consistent with
            // SubAndMainSTA above 1.4.
            Assert.True(report.MoveAndMainSTA.Average < 0.01 && report.SubAndMainSTA.Average > 1.4);
            analyzer.WriteResult(report);
            Assert.True(File.Exists(Path.Combine(folder, "Lens_A_B_AffineResult.csv")));

            // A flat image has no beads to pair, and Analyze reports this through the report's
            // Exception rather than throwing.
            param.SubImagePathList[0] = Write("Empty.tif", width, height, (x, y) => 200);
            Assert.NotNull(analyzer.Analyze(param).Exception);
        }
    }
}
