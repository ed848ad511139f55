using System.Collections.Generic;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;

namespace ICM.Tests.Model
{
    /// <summary>
    /// The surface detection of the auto focus: peaks are read from the optical unit through the
    /// ReadAFPeakPulse/ReadAFPeakIntensity delegates, and the result is turned into an observation
    /// origin and a glass thickness.
    /// </summary>
    [Collection("Provider")]
    public class AutoFocusTests
    {
        private static readonly ObjectiveLens Lens = ObjectiveLens.GenDefault_UPLSAPO10X2();

        public AutoFocusTests()
        {
            ZPositionMotorWrap.MicronParPulse = 0.5m;
        }

        private static AFSurfaceDetectionProcess Detector(params (int P, int I)[] peaks)
        {
            // Peak numbers start at 1; a number past the list reads as no peak (0, 0).
            return new AFSurfaceDetectionProcess
            {
                ReadAFPeakPulse = n => n <= peaks.Length ? peaks[n - 1].P : 0,
                ReadAFPeakIntensity = n => n <= peaks.Length ? peaks[n - 1].I : 0,
            };
        }

        private static PeakSurfaceDetectLogic Logic(ESurface surface, EPeakDetectionMode mode)
        {
            return new PeakSurfaceDetectLogic { Surface = surface, PeakDetectionMode = mode, PeakN = 2 };
        }

        [Fact]
        public void DoubleMode_FindsBothGlassSurfacesAndTheGlassThickness()
        {
            Dish dish = Dish.GenDefault_81158();
            // 0.17 mm of glass at n = 1.523 is 223 pulses: the pair must lie 111..446 pulses apart.
            // A weak peak between them is skipped, a stray one far above is not taken as glass.
            var detector = Detector((25000, 8000), (25100, 300), (25226, 7000), (26000, 9000));

            AFPeaks result = detector.Process(Logic(ESurface.GlassLower, EPeakDetectionMode.Double), Lens, dish);

            Assert.Equal(EPattern.Fine, result.Pattern);
            Assert.Equal(ESurface.GlassLower, result.ResultSurface);
            Assert.Equal(25000, result.MainResult.P);
            Assert.Equal(25000, result.CoverLower.P);
            Assert.Equal(25226, result.CoverUpper.P);
            Assert.True(AFResultAnalysis.IsAFSuccessed(result));
            // 226 pulses * 0.5 µm * 1.523 = 172.099 µm
            Assert.Equal(0.172099m, AFResultAnalysis.CalculateGlassThick_mm(dish, result).Value);

            var upper = detector.Process(Logic(ESurface.GlassUpper, EPeakDetectionMode.Double), Lens, dish);
            Assert.Equal(25226, upper.MainResult.P);

            // The pair is sought at the cover glass's distance: 0.5 mm of glass is 656 pulses, so
            // the pair must lie 328..1312 pulses apart, whatever the sample thickness says.
            dish.CoverGlassThickness_mm = 0.5m;
            AFPeaks thick = Detector((25000, 8000), (25656, 7000)).Process(Logic(ESurface.GlassUpper, EPeakDetectionMode.Double), Lens, dish);
            Assert.Equal(EPattern.Fine, thick.Pattern);
            Assert.Equal(25656, thick.MainResult.P);
        }

        [Fact]
        public void DoubleMode_WithoutASecondGlassPeak_IsLostButStillAcceptedOnTheLowerGlass()
        {
            Dish dish = Dish.GenDefault_81158();
            var detector = Detector((25000, 3000), (25050, 2500));

            AFPeaks lower = detector.Process(Logic(ESurface.GlassLower, EPeakDetectionMode.Double), Lens, dish);
            Assert.Equal(EPattern.SecondPeakLost, lower.Pattern);
            Assert.Equal(ESurface.Unable, lower.ResultSurface);
            Assert.True(AFResultAnalysis.IsAFSuccessed(lower));
            Assert.Null(AFResultAnalysis.CalculateGlassThick_mm(dish, lower));

            AFPeaks upper = detector.Process(Logic(ESurface.GlassUpper, EPeakDetectionMode.Double), Lens, dish);
            Assert.False(AFResultAnalysis.IsAFSuccessed(upper));

            AFPeaks none = Detector().Process(Logic(ESurface.GlassLower, EPeakDetectionMode.Double), Lens, dish);
            Assert.Equal(EPattern.SampleLost, none.Pattern);
            Assert.False(AFResultAnalysis.IsAFSuccessed(none));
        }

        [Fact]
        public void SingleMode_ASplitPeakJustBelowTheFirstBecomesTheResult()
        {
            Dish dish = Dish.GenDefault_81158();
            // 30 µm / 1.523 = 19.7 µm = 39 pulses of search range below the first peak.
            AFPeaks divided = Detector((25000, 8000), (24980, 5000)).Process(Logic(ESurface.GlassLower, EPeakDetectionMode.Single), Lens, dish);
            Assert.Equal(EPattern.Divide, divided.Pattern);
            Assert.Equal(24980, divided.MainResult.P);
            Assert.Equal(24980, divided.CoverLower.P);

            AFPeaks far = Detector((25000, 5000), (24900, 5000)).Process(Logic(ESurface.GlassLower, EPeakDetectionMode.Single), Lens, dish);
            Assert.Equal(EPattern.LowSN, far.Pattern);
            Assert.Equal(25000, far.MainResult.P);
        }

        [Fact]
        public void ObservationOrigin_AddsTheOpticalGlassThicknessOfTheSample()
        {
            PreparedSlide slide = PreparedSlide.GenDefault_GeneralSlide();
            var onLower = new AFPeaks(new PeakInfo(20000, 9000)) { TergetSurface = ESurface.GlassLower, PeakDetectionMode = EPeakDetectionMode.Single };

            // 10 mm at the peak plus 1.0 mm of slide glass seen through n = 1.523.
            decimal origin = AFResultAnalysis.CalculateObservOrigin(slide, onLower, out int pulse);
            Assert.Equal(10m + 1.0m / 1.523m, origin);
            Assert.Equal(20000 + 1313, pulse);

            Dish dish = Dish.GenDefault_81158();
            dish.AFCrrectedCoverGlassThickness_mm = 0.2m;
            var onUpper = new AFPeaks(new PeakInfo(20000, 9000)) { TergetSurface = ESurface.GlassUpper, PeakDetectionMode = EPeakDetectionMode.Single };
            Assert.Equal(10m, AFResultAnalysis.CalculateObservOrigin(dish, onUpper, out pulse));
            Assert.Equal(10m + 0.2m / 1.523m, AFResultAnalysis.CalculateObservOrigin(dish, onLower, out pulse));
            dish.ClearAFCorrectedItems();
            Assert.Equal(10m + 0.17m / 1.523m, AFResultAnalysis.CalculateObservOrigin(dish, onLower, out pulse));
        }

        [Fact]
        public void WavePatterns_AreChosenByLensThenSampleThenPattern()
        {
            var table = new List<AFWavePeakPattern>
            {
                new AFWavePeakPattern(new PeakInfo { P = 100, I = 10 }) { LensName = Lens.ProductInformation.Name, SampleName = "Dish", Pattern = EPattern.Fine, WaveCSV = "a" },
                new AFWavePeakPattern(new PeakInfo { P = 100, I = 10 }) { LensName = Lens.ProductInformation.Name, SampleName = "Dish", Pattern = EPattern.LowSN, WaveCSV = "b" },
                new AFWavePeakPattern(new PeakInfo { P = 100, I = 10 }) { LensName = "other", SampleName = "Microplate", Pattern = EPattern.Fine, WaveCSV = "c" },
            };

            Assert.Equal(new[] { "b" }, Select(table, Dish.GenDefault_81158(), EPattern.LowSN));
            // No pattern of this sample for the lens: the sample filter falls back to the lens's set.
            Assert.Equal(new[] { "a", "b" }, Select(table, Microplate.GenDefault_6007430(), EPattern.Undefined));
            Assert.Equal(EPattern.ImmersionNone, AFWavePeakPattern.GetPatternFromFileName(@"C:\waves\40x_オイル無_01.csv"));
        }

        private static IEnumerable<string> Select(List<AFWavePeakPattern> table, SampleContainer sample, EPattern pattern)
        {
            foreach (var p in AFWavePeakPattern.GetAFWavePeakPatterns(table, Lens, sample, pattern))
            {
                yield return p.WaveCSV;
            }
        }
    }
}
