using System.Linq;
using System.Windows;
using Welbetor.LS.ICM.ActionList.ActionComponents;
using Welbetor.LS.ICM.ImageLib.ImageProcessingLib;
using Xunit;

namespace ICM.Tests.ActionList
{
    /// <summary>
    /// The software focus as the soft-focus item computes it: the contrast (standard deviation) of
    /// each image of a Z series, then the plane of highest contrast (simple method) or the vertex
    /// of a parabola through the best planes (curve method).
    /// </summary>
    public class SoftFocusTests
    {
        /// <summary>A checkerboard of +-amplitude around 2000: its standard deviation is the amplitude.</summary>
        private static ushort[] Image(int amplitude)
        {
            return Enumerable.Range(0, 32 * 32).Select(i => (ushort)(((i / 32 + i % 32) % 2 == 0) ? 2000 + amplitude : 2000 - amplitude)).ToArray();
        }

        private static Point[] Series(params (double Z, int Amplitude)[] planes)
        {
            return planes.Select(p => new Point(p.Z, MaxMinAveStdv.GetMaxMinAveStdv(Image(p.Amplitude)).StDv)).ToArray();
        }

        private static Point Curve(params Point[] points)
        {
            var analysis = new SoftFocusAnalysisAdvance();
            analysis.AddRange(points);
            double[] coefficients = null;
            string log = "";
            double curvature = 0;
            return analysis.GetCenter(ref coefficients, ref log, ref curvature);
        }

        [Fact]
        public void TheSharpestPlaneIsFound_AndTheCurvePlacesItBetweenTwoEqualPlanes()
        {
            // Equally sharp at Z 0 and 2 um, falling off on both sides: the focus lies at 1 um.
            Point[] points = Series((-4, 40), (-2, 100), (0, 500), (2, 500), (4, 100));
            Assert.Equal(500, points[2].Y, 6);

            var simple = new SoftFocusAnalysisSimple();
            simple.AddRange(points);
            Assert.Equal(0, simple.GetCenterSimpleMaxValue().X);

            Point center = Curve(points);
            Assert.Equal(1, center.X, 6);
            Assert.True(center.Y > 500);
        }

        [Fact]
        public void TheCurveGivesNoAnswer_WithoutAPeakInTheScannedRange()
        {
            Assert.True(double.IsNaN(Curve(Series((0, 100), (2, 200), (4, 400), (6, 800))).X));
            Assert.True(double.IsNaN(Curve(Series((0, 100), (2, 200))).X));
            Assert.True(double.IsNaN(new SoftFocusAnalysisSimple().GetCenterSimpleMaxValue().X));
        }
    }
}
