/*
 * Tests flat-field correction: masking bright outliers in a raw image using shading and dark
 * images, and which channels the correction applies to. The Save helper writes 4×4 uncompressed
 * TIFFs into a per-test temp folder, which Dispose removes.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;

namespace ICM.Tests.Model
{
    /// <summary>
    /// Flat-field correction of a raw image with its shading and dark images, as the flat-field
    /// calibration builds its mask.
    /// </summary>
    public class FlatFieldCorrectionTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ICMTests_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(this.folder))
            {
                Directory.Delete(this.folder, true);
            }
        }

        /// <summary>
        /// A single pixel value fills all 16 pixels. Otherwise the array must supply all 16 in
        /// order.
        /// </summary>
        private string Save(string name, params ushort[] pixels)
        {
            var image = new YCVImage(4, 4);
            for (int i = 0; i < image.data.Length; i++)
            {
                image.data[i] = pixels.Length == 1 ? pixels[0] : pixels[i];
            }
            image.Description.FileNameFullPath = Path.Combine(this.folder, name);
            ImageDatabase.SaveTiffImage(image, TiffCompressOption.None);
            return image.Description.FileNameFullPath;
        }

        [Fact]
        public void MaskByHighCutOffThreshold_ReplacesOnlyPixelsBrighterThanMeanPlusSigmas()
        {
            // Sixteen pixels at 1100 with one outlier of 3000 at index 5.
            ushort[] raw = Enumerable.Repeat((ushort)1100, 16).ToArray();
            raw[5] = 3000;
            string source = this.Save("raw.tif", raw);
            string shading = this.Save("sc.tif", 1000);
            string dark = this.Save("dc.tif", 100);

            // Only the outlier exceeds the cut-off and is replaced by the value 7 passed in. Every
            // other pixel keeps its raw 1100.
            YCVImage mask = FlatFieldCorrection.MaskByHighCutOffThreshold(source, source, shading, dark, 7, 0, 1.0, 0);

            Assert.Equal(7, mask.data[5]);
            Assert.All(mask.data.Where((v, i) => i != 5), v => Assert.Equal(1100, v));
        }

        [Fact]
        public void TheCorrection_AppliesToTheChannelsTheCalibrationMakesAShadingFileFor()
        {
            var setting = new FlatFieldCorrectSetting { DoCorrection = true };
            var channel = new Channel { IsEnabled = true, Method = MethodType.ConfocalFluorescence, LightSource = new LightSourceParameter { Name = "405nm" } };
            // An enabled 405 nm confocal fluorescence channel qualifies for correction. Switching
            // the same channel to bright field does not.
            Assert.True(FlatFieldCorrection.FlatFieldCorrctionCanExecute(channel, setting));

            channel.Method = MethodType.BrightField;
            Assert.False(FlatFieldCorrection.FlatFieldCorrctionCanExecute(channel, setting));
        }
    }
}
