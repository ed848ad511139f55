using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Xunit;

namespace ICM.Tests.ImageLib
{
    /// <summary>
    /// The DPC image made from a bright-field image above and one below focus, in its 16-bit form
    /// for display, as the DPC parameter window's image makes it.
    /// </summary>
    public class DPCImageProjectorTests
    {
        [Fact]
        public void TopBrighterThanBottom_GivesPositivePhaseShownAboveMidGray()
        {
            var images = new List<YImage> { Image(300, 100, 200, 200), Image(100, 300, 200, 200) };
            var parameter = new DPCParameter { DPCMode = DPCModeType.DPC, Filter = 0, Alpha = 1, Beta = 0, ContrastAbsValue = 0.5m, Scale = 1 };

            using (YImage shown = DPCImageProjector.Projection(images, parameter))
            {
                Assert.Equal(new double[] { 65535, 1, 32768, 32768 }, new[] { shown[0, 0], shown[1, 0], shown[0, 1], shown[1, 1] });
            }
            images.ForEach(image => image.Dispose());
        }

        [Fact]
        public void ZSearch_PicksThePairWhoseDifferenceVariesMost()
        {
            // z1 - z2 is {2, 2, 2, 3} (sample variance 0.25); z2 - z3 is {1, -1, 1, -1} (4/3).
            var slices = new Dictionary<int, ushort[]>
            {
                { 1, new ushort[] { 102, 102, 102, 103 } },
                { 2, new ushort[] { 100, 100, 100, 100 } },
                { 3, new ushort[] { 99, 101, 99, 101 } },
            };

            Assert.Equal(new[] { 2, 3 }, DPCImageProjector.SearchZIndex(z => Image(slices[z]), 1, 3, 1));
        }

        private static YImage Image(params ushort[] pixels)
        {
            var image = new YImage(ImageType.U16, 2, 2);
            Marshal.Copy(Array.ConvertAll(pixels, v => (short)v), 0, image.ImageData, pixels.Length);
            return image;
        }
    }
}
