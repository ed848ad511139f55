/*
 * Checks the image processor's labelling, measuring, morphology, filtering and logical operations
 * on small 40 x 30 images painted with Fill. Most tests turn a one-slice stack into image data,
 * threshold it at 500 and divide it into labelled regions, then measure or transform the labels.
 * Areas are sorted before they are compared, so the tests do not depend on label order. The
 * square's centroid is found by looking up the index of its area, 9.
 */
using System.Linq;
using Welbetor.LS.ICM.Analysis.ImageProcessing;
using Welbetor.LS.ICM.ImageLib.Images;
using Xunit;

namespace ICM.Tests.Analysis
{
    public class ImageProcessorTests
    {
        private const int Width = 40;
        private const int Height = 30;

        /// <summary>
        /// Writes row by row at y * Width + x with no bounds check, so each rectangle must lie
        /// inside the image.
        /// </summary>
        private static void Fill(YCVImage image, int x0, int y0, int width, int height, ushort value)
        {
            for (int y = y0; y < y0 + height; y++)
            {
                for (int x = x0; x < x0 + width; x++)
                {
                    image.data[y * image.Width + x] = value;
                }
            }
        }

        /// <summary>
        /// Four objects: a 3x3 square, a 5x2 bar, a 7x7 ring around a 3x3 hole, and two pixels that
        /// touch only at a corner.
        /// </summary>
        private static ImageStack<YCVImage> Objects()
        {
            var image = new YCVImage() { Width = Width, Height = Height, data = new ushort[Width * Height] };
            Fill(image, 2, 2, 3, 3, 1000);
            Fill(image, 10, 5, 5, 2, 1000);
            // The ring is a 7x7 block with a 3x3 zero hole cut out next, which leaves 49 - 9 = 40
            // pixels.
            Fill(image, 20, 10, 7, 7, 1000);
            Fill(image, 22, 12, 3, 3, 0);
            // These two pixels touch only diagonally; the expected area 2 requires labelling to
            // join them through the corner.
            Fill(image, 30, 25, 1, 1, 1000);
            Fill(image, 31, 26, 1, 1, 1000);
            return new ImageStack<YCVImage>() { { 1, image } };
        }

        [Fact]
        public void Objects_AreLabelledAndMeasured()
        {
            var processor = new ImageProcessor();
            var image = processor.ConvertYCVImageToIImageData(Objects());
            var labels = processor.DivideEachRegion(processor.Threshold(image, 500));

            var area = processor.GetArea(labels);
            // Four areas and not five confirm that the corner-touching pair forms a single region.
            Assert.Equal(new double[] { 2, 9, 10, 40 }, area.OrderBy(value => value));
            var square = processor.GetArea(labels).ToList().IndexOf(9);
            // The square covers columns and rows 2 to 4, so its centroid is (3, 3).
            Assert.Equal(3, processor.GetCentroidX(labels)[square]);
            Assert.Equal(3, processor.GetCentroidY(labels)[square]);
        }

        [Fact]
        public void FillUp_FillsTheHoleOfTheRing()
        {
            var processor = new ImageProcessor();
            var labels = processor.DivideEachRegion(processor.Threshold(processor.ConvertYCVImageToIImageData(Objects()), 500));

            var filled = processor.FillUp(labels);

            // Filling the hole adds its 9 pixels to the ring: 40 + 9 = 49.
            Assert.Equal(new double[] { 2, 9, 10, 49 }, processor.GetArea(filled).OrderBy(value => value));
        }
        [Fact]
        public void ExcludeEdge_DropsObjectsTouchingTheBorder()
        {
            var processor = new ImageProcessor();
            var stack = Objects();
            // The added 4x4 block at x 0 to 3 touches the left border, which gives a fifth region
            // that ExcludeEdge must drop.
            Fill(stack[1], 0, 20, 4, 4, 1000);
            var labels = processor.DivideEachRegion(processor.Threshold(processor.ConvertYCVImageToIImageData(stack), 500));
            Assert.Equal(5, processor.GetArea(labels).Length);

            var inner = processor.ExcludeEdge(labels);

            Assert.Equal(new double[] { 2, 9, 10, 40 }, processor.GetArea(inner).OrderBy(value => value));
        }

        [Fact]
        public void ExpandImage3D_GrowsObjectsOverTheBrightAreaAroundThem()
        {
            var processor = new ImageProcessor();
            var seeds = new YCVImage() { Width = Width, Height = Height, data = new ushort[Width * Height] };
            Fill(seeds, 5, 5, 2, 2, 1000);
            var area = new YCVImage() { Width = Width, Height = Height, data = new ushort[Width * Height] };
            // A 6x6 block of 300 with a 4x4 core of 600 surrounds the 2x2 seed; the whole block is
            // 36 pixels.
            Fill(area, 3, 3, 6, 6, 300);
            Fill(area, 4, 4, 4, 4, 600);
            // A bright area that no object reaches.
            Fill(area, 30, 20, 3, 3, 600);
            var labels = processor.DivideEachRegion(processor.Threshold(processor.ConvertYCVImageToIImageData(new ImageStack<YCVImage>() { { 1, seeds } }), 500));
            var expandArea = processor.ConvertYCVImageToIImageData(new ImageStack<YCVImage>() { { 1, area } });

            // Two steps: first the pixels of 600, then those of 300.
            var grown = processor.ExpandImage3D(labels, expandArea, 200, 2, false);
            var joined = processor.OrExpandImage3D(labels, expandArea, 200, 2, true);

            Assert.Equal(new double[] { 36 }, processor.GetArea(grown));
            // The growth fills the entire 36-pixel block; the second call, with true, also returns
            // the unreached 3x3 block as a 9-pixel object of its own.
            Assert.Equal(new double[] { 9, 36 }, processor.GetArea(joined).OrderBy(value => value));
        }

        [Fact]
        public void CorrectionsAndCombinations_WorkOnEachSlice()
        {
            var processor = new ImageProcessor();
            var raised = Objects().Values.Single();
            // Adding 200 gives a background of 200 and objects of 1200, so subtracting the
            // background should leave 1000 inside the square and 0 at the corner.
            raised.data = raised.data.Select(value => (ushort)(value + 200)).ToArray();
            var spot = new YCVImage() { Width = Width, Height = Height, data = new ushort[Width * Height] };
            // A single 1000 pixel at (20, 15): a blur that keeps the sum must spread it to
            // neighbours that are equal in both directions.
            Fill(spot, 20, 15, 1, 1, 1000);
            var shifted = new YCVImage() { Width = Width, Height = Height, data = new ushort[Width * Height] };
            Fill(shifted, 3, 3, 3, 3, 1000);
            var objects = processor.Threshold(processor.ConvertYCVImageToIImageData(Objects()), 500);
            var others = processor.Threshold(processor.ConvertYCVImageToIImageData(new ImageStack<YCVImage>() { { 1, shifted } }), 500);

            // The background (the local minimum, 200) is taken away.
            var flat = processor.GetVoxelValues(processor.BackgroundSubtraction(processor.ConvertYCVImageToIImageData(new ImageStack<YCVImage>() { { 1, raised } }), 5));
            Assert.Equal(1000f, flat[3 * Width + 3]);
            Assert.Equal(0f, flat[0]);
            // The Gaussian spreads the spot evenly and keeps its sum.
            var blurred = processor.GetVoxelValues(processor.GaussianFilter(processor.ConvertYCVImageToIImageData(new ImageStack<YCVImage>() { { 1, spot } }), 1));
            Assert.Equal(1000, blurred.Sum(), 0);
            Assert.InRange(blurred[15 * Width + 20], 100, 999);
            Assert.Equal(blurred[15 * Width + 19], blurred[15 * Width + 21], 3);
            Assert.Equal(blurred[14 * Width + 20], blurred[15 * Width + 21], 3);
            // The 3x3 square at (2, 2) and the one at (3, 3) share 2x2 pixels.
            Assert.Equal(4, processor.GetVoxelValues(processor.And(objects, others)).Count(value => value == 255));
            // The union is 9 + 10 + 40 + 2 from the objects plus 9 from the shifted square, minus
            // the 4 pixels they share, giving 66.
            Assert.Equal(9 + 10 + 40 + 2 + 9 - 4, processor.GetVoxelValues(processor.Or(objects, others)).Count(value => value == 255));
            // A 10x10 image does not match the 40 x 30 size, and the call is expected to throw.
            Assert.Throws<System.ArgumentException>(() => processor.And(objects, processor.ConvertYCVImageToIImageData(new ImageStack<YCVImage>() { { 1, new YCVImage(10, 10) } })));
        }
    }
}
