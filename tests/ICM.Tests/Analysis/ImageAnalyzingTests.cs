/*
 * Checks two analyses against synthetic images whose answer is known in advance. Image evaluates a
 * function at each pixel, rounds the result and stores it row by row, so pixel (x, y) sits at y *
 * width + x. The first test makes the second image a wrapped shift of a non-periodic texture and
 * expects the correlation to return that shift. The second builds a three-slice defocus stack from
 * a known phase and runs the phase measurement into a temporary TIFF. It reads that file back with
 * OpenCvSharp and compares the result with the phase.
 */
extern alias cv4;
using System;
using System.IO;
using Welbetor.LS.ICM.Analysis.ImageAnalyzing;
using Welbetor.LS.ICM.ImageLib.Images;
using Xunit;
using Cv4 = cv4::OpenCvSharp;

namespace ICM.Tests.Analysis
{
    public class ImageAnalyzingTests
    {
        private static YCVImage Image(int width, int height, Func<int, int, double> value)
        {
            var image = new YCVImage() { Width = width, Height = height, data = new ushort[width * height] };
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    image.data[y * width + x] = (ushort)Math.Round(value(x, y));
                }
            }
            return image;
        }

        private static double Pattern(int x, int y)
        {
            // Deterministic texture without periodic structure.
            return 1000 + 500 * Math.Sin(x * 0.37 + y * y * 0.05) * Math.Cos(y * 0.61 + x * x * 0.03);
        }

        [Fact]
        public void SelfCorrelation_FindsTheShiftBetweenTwoImages()
        {
            const int width = 64, height = 48;
            var first = Image(width, height, Pattern);
            // The second image is the first moved 5 pixels right and 3 up (wrapping around).
            var second = Image(width, height, (x, y) => Pattern((x - 5 + width) % width, (y + 3) % height));

            var offset = new SelfCorrelationCalculator().Exec(first, second);

            Assert.Equal(5, offset.X);
            Assert.Equal(-3, offset.Y);
        }

        [Fact]
        public void PhaseMeasurement_RecoversAKnownPhaseFromADefocusStack()
        {
            const int width = 32, height = 24;
            const double deltaZ = 2, amplitude = 5;
            // The phase is a half-period cosine in x and y, so its Laplacian is -k2 times the
            // phase; with width 32 and height 24, k2 is about 0.0268.
            double k2 = Math.PI * Math.PI / (width * width) + Math.PI * Math.PI / (height * height);
            Func<int, int, double> phase = (x, y) => amplitude * Math.Cos(Math.PI * (x + 0.5) / width) * Math.Cos(Math.PI * (y + 0.5) / height);
            // Transport of intensity with uniform I0: dI/dz = -I0 * laplacian(phase) = I0 * k2 * phase.
            var stack = new ImageStack<YCVImage>();
            for (int z = -1; z <= 1; z++)
            {
                int slice = z;
                // Slices -1, 0 and 1 are stored under keys 1 to 3; each unit of phase shifts an
                // outer slice by about 1000 * 2 * 0.0268 = 54 grey levels, so rounding to integers
                // stays small.
                stack.Add(z + 2, Image(width, height, (x, y) => 1000 * (1 + slice * deltaZ * k2 * phase(x, y))));
            }
            string file = Path.Combine(Path.GetTempPath(), "icm-phase-" + Guid.NewGuid().ToString("N") + ".tif");
            try
            {
                new PhaseQuantitativeMeasurement().Exec_Adridged_EvenBC(stack, deltaZ, 0, file);

                // Reading with Unchanged keeps the stored 32-bit float type, which the next
                // assertion checks.
                using (var result = Cv4.Cv2.ImRead(file, Cv4.ImreadModes.Unchanged))
                {
                    Assert.Equal(Cv4.MatType.CV_32FC1, result.Type());
                    for (int y = 0; y < height; y += 5)
                    {
                        for (int x = 0; x < width; x += 5)
                        {
                            // Every fifth pixel is compared, with a tolerance of 0.1 against a
                            // phase amplitude of 5.
                            Assert.InRange(result.At<float>(y, x), phase(x, y) - 0.1, phase(x, y) + 0.1);
                        }
                    }
                }
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
